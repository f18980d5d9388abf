/*
 * A Silverlight control that plays one media URL at a time and registers itself with page script
 * as "basic". Page_Loaded looks up the named XAML elements and wires up every handler, so it must
 * run before anything else touches the fields. Mouse handlers drive seeking, volume and button
 * hover images. A 300 ms storyboard that restarts itself acts as a polling timer for played time
 * and the progress bar. Script calls Load, Play, Pause and SetTheme. The control reports back
 * through its events, which carry the track's UTC start time and the milliseconds it has played.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Windows.Shapes;

namespace CALRIBEX.Player
{
    [ScriptableType]
    public partial class Page : UserControl
    {
        private System.Windows.Controls.MediaElement m_Media;
        private System.Windows.Shapes.Rectangle m_BufferBar;
        private System.Windows.Shapes.Rectangle m_DownloadBar;
        private System.Windows.Shapes.Rectangle m_TimerBar;
        private System.Windows.Shapes.Rectangle m_TimerBorder;
        private System.Windows.Shapes.Rectangle m_TimerMarking;
        private System.Windows.Controls.Image m_ImagePlay;
        private System.Windows.Controls.Image m_ImagePrev;
        private System.Windows.Controls.Image m_ImageNext;
        private System.Windows.Controls.Image m_ImageVol;
        private System.Windows.Controls.Image m_ImageVolBg;
        private System.Windows.Controls.Image m_ImageShuffle;
        private System.Windows.Controls.Image m_ImageRepeat;
        private System.Windows.Media.Animation.Storyboard m_Timeline;
        private System.Windows.Controls.TextBlock m_TimeTotal;
        private System.Windows.Controls.TextBlock m_TimeElapsed;
        /// <summary>
        /// Shuffle and repeat start on. While a switch is on, its image stays in its "_hover" form,
        /// and Button_MouseLeave leaves it that way.
        /// </summary>
        private bool m_StatusShuffle = true;
        private bool m_StatusRepeat = true;
        private bool m_IsPlaying = false;
        /// <summary>
        /// True only between MediaOpened and MediaEnded or the next Load. It guards every read of
        /// NaturalDuration, for both seeking and the progress display.
        /// </summary>
        private bool m_IsDownloaded = false;
        /// <summary>
        /// Counts wall-clock playing time in milliseconds, in 300 ms steps per tick. It is not the
        /// media position, so seeking does not change it.
        /// </summary>
        private int m_TrackPlayed = 0;
        private DateTime m_TrackStarted;
        /// <summary>
        /// True from a press on TimerBorder until the mouse is released anywhere on the control.
        /// </summary>
        private bool m_IsSelecting = false;
        private bool m_IsAdjustingVol = false;
        /// <summary>
        /// Base URL of the current theme's images, with no trailing slash.
        /// </summary>
        private string m_ImagePath;
        private CSS m_Css;

        // Constructor
        public Page()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The control never changes tracks on Next or Prev. It only reports the current track's
        /// start time and played time, and a listener must call Load.
        /// </summary>
        [ScriptableMember]
        public event EventHandler<MediaEventArgs> MediaEnded;

        [ScriptableMember]
        public event EventHandler<MediaEventArgs> Next;

        [ScriptableMember]
        public event EventHandler<MediaEventArgs> Prev;

        [ScriptableMember]
        public event EventHandler<SwitchEventArgs> SetShuffle;

        [ScriptableMember]
        public event EventHandler<SwitchEventArgs> SetRepeat;

        /// <summary>
        /// Each FindName result is cast directly, so a missing element or a wrong element type
        /// throws here.
        /// </summary>
        public void Page_Loaded(object o, EventArgs e)
        {
            // Required to initialize variables
            m_Media = (System.Windows.Controls.MediaElement)base.FindName("MediaPlayer");
            m_Media.BufferingProgressChanged += new System.Windows.RoutedEventHandler(Media_BufferingProgressChanged);
            m_Media.DownloadProgressChanged += new System.Windows.RoutedEventHandler(Media_DownloadProgressChanged);
            m_Media.MediaEnded += new System.Windows.RoutedEventHandler(Media_MediaEnded);
            m_Media.MediaOpened += new System.Windows.RoutedEventHandler(Media_MediaOpened);

            MouseMove += new MouseEventHandler(Canvas_MouseMove);
            MouseLeftButtonUp += new MouseButtonEventHandler(Canvas_MouseLeftButtonUp);

            m_TimerBorder = (System.Windows.Shapes.Rectangle)FindName("TimerBorder");
            m_TimerBorder.MouseLeftButtonDown += new MouseButtonEventHandler(TimerBorder_MouseLeftButtonDown);

            m_ImagePlay = (System.Windows.Controls.Image)FindName("imgPlay");
            m_ImagePlay.MouseEnter += new MouseEventHandler(Button_MouseEnter);
            m_ImagePlay.MouseLeave += new MouseEventHandler(Button_MouseLeave);
            m_ImagePlay.MouseLeftButtonUp += new MouseButtonEventHandler(Play_MouseLeftButtonUp);

            m_ImagePrev = (System.Windows.Controls.Image)FindName("imgPrev");
            m_ImagePrev.MouseEnter += new MouseEventHandler(Button_MouseEnter);
            m_ImagePrev.MouseLeave += new MouseEventHandler(Button_MouseLeave);
            m_ImagePrev.MouseLeftButtonUp += new MouseButtonEventHandler(Prev_MouseLeftButtonUp);

            m_ImageNext = (System.Windows.Controls.Image)FindName("imgNext");
            m_ImageNext.MouseEnter += new MouseEventHandler(Button_MouseEnter);
            m_ImageNext.MouseLeave += new MouseEventHandler(Button_MouseLeave);
            m_ImageNext.MouseLeftButtonUp += new MouseButtonEventHandler(Next_MouseLeftButtonUp);

            m_ImageVol = (System.Windows.Controls.Image)FindName("imgVolume");
            m_ImageVolBg = (System.Windows.Controls.Image)FindName("imgVolumeBg");
            m_ImageVol.MouseLeftButtonDown += new MouseButtonEventHandler(ImageVol_MouseLeftButtonDown);
            m_ImageVol.MouseMove += new MouseEventHandler(ImageVol_MouseMove);
            m_ImageVolBg.MouseLeftButtonDown += new MouseButtonEventHandler(ImageVol_MouseLeftButtonDown);
            m_ImageVolBg.MouseMove += new MouseEventHandler(ImageVol_MouseMove);

            m_ImageShuffle = (System.Windows.Controls.Image)FindName("imgShuffle");
            m_ImageShuffle.MouseLeftButtonUp += new MouseButtonEventHandler(ImageShuffle_MouseLeftButtonUp);
            m_ImageShuffle.MouseEnter += new MouseEventHandler(Button_MouseEnter);
            m_ImageShuffle.MouseLeave += new MouseEventHandler(Button_MouseLeave);

            m_ImageRepeat = (System.Windows.Controls.Image)FindName("imgRepeat");
            m_ImageRepeat.MouseLeftButtonUp += new MouseButtonEventHandler(ImageRepeat_MouseLeftButtonUp);
            m_ImageRepeat.MouseEnter += new MouseEventHandler(Button_MouseEnter);
            m_ImageRepeat.MouseLeave += new MouseEventHandler(Button_MouseLeave);

            // Used as a timer rather than an animation. Its Completed event runs Timer_Tick, which
            // calls Begin again, so it fires about every 300 ms until Pause calls Stop.
            m_Timeline = (System.Windows.Media.Animation.Storyboard)FindName("Timer");
            m_Timeline.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 300));
            m_Timeline.Completed += new EventHandler(Timer_Tick);

            m_TimerMarking = (System.Windows.Shapes.Rectangle)FindName("TimerMarking");
            m_TimeTotal = (System.Windows.Controls.TextBlock)FindName("txtTimeTotal");
            m_TimeElapsed = (System.Windows.Controls.TextBlock)FindName("txtTimeElapsed");

            m_BufferBar = (System.Windows.Shapes.Rectangle)FindName("BufferBar");
            m_DownloadBar = (System.Windows.Shapes.Rectangle)FindName("DownloadBar");
            m_TimerBar = (System.Windows.Shapes.Rectangle)FindName("TimerBar");

            m_Css = new CSS();
            // Theme images are replaced only when a stylesheet load completes, which SetTheme
            // starts.
            m_Css.StyleLoaded += new System.Net.DownloadStringCompletedEventHandler(Css_StyleLoaded);

            // The default theme is "green". Image URLs are built as absolute URLs because SetImage
            // requires UriKind.Absolute.
            m_ImagePath = GetAppPath() + "/Images/green";
            HtmlPage.RegisterScriptableObject("basic", this);
        }

        /// <summary>
        /// Applies the volume at once, so a click without any drag still sets it.
        /// </summary>
        private void ImageVol_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            m_IsAdjustingVol = true;
            ImageVol_MouseMove(sender, e);
        }

        private void ImageVol_MouseMove(object sender, MouseEventArgs e)
        {
            // Volume changes are ignored while a seek drag is in progress.
            if (m_IsAdjustingVol && !m_IsSelecting)
            {
                int x1 = Convert.ToInt32(m_ImageVol.GetValue(Canvas.LeftProperty));
                // x is the mouse X in root coordinates minus the image's Canvas.Left offset.
                double x = e.GetPosition(null).X - x1;
                double y = Convert.ToDouble(m_ImageVol.GetValue(FrameworkElement.ActualHeightProperty));
                double w = Convert.ToDouble(m_ImageVol.GetValue(FrameworkElement.ActualWidthProperty));
                RectangleGeometry clip = new RectangleGeometry();
                // Clipping the image to width x shows the filled part of the volume graphic.
                clip.Rect = new Rect(0, 0, x, y);
                m_ImageVol.Clip = clip;

                //mouse position is relative to image while volume 100, when volume is less, a small 
                //part of image will store some mouse positions, so we add 4 to mouse position to fix those dead zones
                //4 here is actually corresponding to '-1px' css style of 'imgVolume' 
                double r = (x + 4) / w;
                m_Media.Volume = r;
            }
        }

        /// <summary>
        /// A release anywhere on the control ends a volume drag and, if a seek is in progress,
        /// commits or drops it.
        /// </summary>
        private void Canvas_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            m_IsAdjustingVol = false;
            if (m_IsSelecting)
            {
                m_IsSelecting = false;
                // A seek is accepted only after MediaOpened and only inside the downloaded range.
                // Example: with Width 400, a marker at 100 and a 240 s track, the position becomes
                // 240 × 100 / 400 = 60 s.
                if (m_IsDownloaded && m_TimerMarking.Width <= m_DownloadBar.Width)
                {
                    m_TimerBar.Width = m_TimerMarking.Width;
                    m_Media.Position = TimeSpan.FromSeconds(m_Media.NaturalDuration.TimeSpan.TotalSeconds * (m_TimerBar.Width / this.Width));
                }
                // The marker collapses in both cases, so a rejected seek leaves the timer bar
                // untouched.
                m_TimerMarking.Width = 0;
            }
        }

        private void TimerBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            m_IsSelecting = true;
            // The marker's width equals the mouse X, so it is measured from the control's left
            // edge, just like the timer and download bars.
            m_TimerMarking.Width = e.GetPosition(null).X;
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (m_IsSelecting)
            {
                m_TimerMarking.Width = e.GetPosition(null).X;
            }
        }

        /// <summary>
        /// Only the flag changes here. The on state shows through the hover image, which
        /// Button_MouseLeave keeps while the flag is true.
        /// </summary>
        private void ImageShuffle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_StatusShuffle = !m_StatusShuffle;
            if (SetShuffle != null)
                this.SetShuffle(sender, new SwitchEventArgs(m_StatusShuffle));
        }

        private void ImageRepeat_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_StatusRepeat = !m_StatusRepeat;
            if (SetRepeat != null)
                this.SetRepeat(sender, new SwitchEventArgs(m_StatusRepeat));
        }

        private void Prev_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            if (Prev != null)
                this.Prev(sender, new MediaEventArgs(false, m_TrackStarted, m_TrackPlayed));
        }

        private void Next_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            if (Next != null)
                this.Next(sender, new MediaEventArgs(false, m_TrackStarted, m_TrackPlayed));
        }

        private void Play_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            if (m_IsPlaying)
                Pause();
            else
                Play();
        }

        /// <summary>
        /// The operator &amp;&amp; binds tighter than ||, so this reads as (shuffle and on) or
        /// (repeat and on).
        /// </summary>
        private void Button_MouseLeave(object sender, EventArgs e)
        {
            System.Windows.Controls.Image button = (System.Windows.Controls.Image)sender;
            if (button.Name == "imgShuffle" && m_StatusShuffle == true || button.Name == "imgRepeat" && m_StatusRepeat == true)
            {
                return;
            }
            // This assumes the Source is a BitmapImage with a UriSource, which holds for images
            // set through SetImage.
            System.Windows.Media.Imaging.BitmapImage img = (System.Windows.Media.Imaging.BitmapImage)button.GetValue(Image.SourceProperty);
            string source = img.UriSource.AbsoluteUri;
            source = source.Replace("_hover", "");
            SetImage(button, source);
        }

        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            System.Windows.Controls.Image button = (System.Windows.Controls.Image)sender;
            System.Windows.Media.Imaging.BitmapImage img = (System.Windows.Media.Imaging.BitmapImage)button.GetValue(Image.SourceProperty);
            string source = img.UriSource.AbsoluteUri;
            // Example: "player_next.png" becomes "player_next_hover.png". The ".png" extension is
            // always appended, whatever the original extension was.
            if (source.IndexOf("_hover") == -1)
            {
                int dot = source.LastIndexOf('.');
                source = source.Substring(0, dot) + "_hover.png";
                SetImage(button, source);
            }
        }

        /// <summary>
        /// Example: ten ticks while playing add 3000 ms, which MediaEventArgs later reports as "3"
        /// seconds.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (m_IsPlaying)
            {
                m_TrackPlayed += Convert.ToInt32(m_Timeline.Duration.TimeSpan.TotalMilliseconds);
                if (m_IsDownloaded)
                {
                    // Any exception while reading the position or duration is dropped, for
                    // instance when Convert.ToInt32 overflows on a NaN ratio. This keeps the Begin
                    // call below, and therefore the polling, running.
                    try
                    {
                        TimeSpan p = m_Media.Position;
                        double position = p.TotalMilliseconds;
                        double duration = m_Media.NaturalDuration.TimeSpan.TotalMilliseconds;
                        m_TimerBar.Width = Convert.ToInt32(this.Width * (position / duration));
                        m_TimeElapsed.Text = TimeSpanToString(m_Media.Position);
                    }
                    catch
                    {
                    }
                }
            }
            // The timer restarts even when the player is paused by any path other than Pause,
            // because only Pause's Stop halts the loop.
            m_Timeline.Begin();
        }

        /// <summary>
        /// This is the only place that reports endedNaturally as true.
        /// </summary>
        private void Media_MediaEnded(object sender, EventArgs e)
        {
            // Clearing this flag before Pause stops seeking and progress updates until the next
            // MediaOpened.
            m_IsDownloaded = false;
            Pause();
            if (MediaEnded != null)
                this.MediaEnded(sender, new MediaEventArgs(true, m_TrackStarted, m_TrackPlayed));
        }

        private void Media_MediaOpened(object sender, EventArgs e)
        {
            m_IsDownloaded = true;
            m_TimeTotal.Text = TimeSpanToString(m_Media.NaturalDuration.TimeSpan);
            // Right-aligns the total-time text against the control's width.
            m_TimeTotal.SetValue(Canvas.LeftProperty, this.Width - m_TimeTotal.ActualWidth);
        }

        private void Media_DownloadProgressChanged(object sender, EventArgs e)
        {
            // DownloadProgress runs from 0 to 1. Example: 0.25 on a 400-wide control gives a
            // 100-wide bar.
            m_DownloadBar.Width = Convert.ToInt32(this.Width * m_Media.DownloadProgress);
        }

        private void Media_BufferingProgressChanged(object sender, EventArgs e)
        {
            // The buffer bar uses at most a quarter of the width and is hidden once buffering
            // reaches 1.0.
            m_BufferBar.Width = Convert.ToInt32(this.Width / 4 * m_Media.BufferingProgress);
            if (m_Media.BufferingProgress >= 1.0)
                m_BufferBar.Width = 0;
        }

        private void Css_StyleLoaded(object sender, System.Net.DownloadStringCompletedEventArgs e)
        {
            // Any failure while applying the stylesheet is dropped, so the theme images below are
            // still set.
            try
            {
                m_Css.ApplyToCanvas(parentCanvas);
            }
            catch
            { }
            // The play button is always reset to its play image here, independent of m_IsPlaying.
            SetImage(m_ImagePlay, m_ImagePath + "/player_play.png");
            SetImage(m_ImageNext, m_ImagePath + "/player_next.png");
            SetImage(m_ImagePrev, m_ImagePath + "/player_prev.png");
            SetImage(m_ImageVol, m_ImagePath + "/player_volume_on.png");
            SetImage(m_ImageVolBg, m_ImagePath + "/player_volume_bg.png");
            // An active switch is shown through its "_hover" image, matching what
            // Button_MouseLeave preserves.
            if (!m_StatusShuffle)
            {
                SetImage(m_ImageShuffle, m_ImagePath + "/player_shuffle.png");
            }
            else
            {
                SetImage(m_ImageShuffle, m_ImagePath + "/player_shuffle_hover.png");
            }

            if (!m_StatusRepeat)
            {
                SetImage(m_ImageRepeat, m_ImagePath + "/player_repeat.png");
            }
            else
            {
                SetImage(m_ImageRepeat, m_ImagePath + "/player_repeat_hover.png");
            }
        }

        [ScriptableMember]
        public void Load(string url, bool forced)
        {
            if (forced && MediaEnded != null)
                this.MediaEnded(m_Media, new MediaEventArgs(false, m_TrackStarted, m_TrackPlayed));
            if (!string.IsNullOrEmpty(url))
            {
                m_TimeTotal.Text = "--:--";
                m_TimeElapsed.Text = "--:--";
                // The flags and counters reset before the new Source is assigned. Then Play starts
                // the timer afresh for this track.
                m_IsDownloaded = false;
                m_IsPlaying = false;
                m_Media.Source = new Uri(url);
                // Stored in UTC so that MediaEventArgs can turn it into seconds since 1970.
                m_TrackStarted = DateTime.Now.ToUniversalTime();
                m_TrackPlayed = 0;
                this.Play();
            }
        }

        [ScriptableMember]
        public void MuteSwitch()
        {
            m_Media.IsMuted = !m_Media.IsMuted;
        }

        [ScriptableMember]
        public void Play()
        {
            // Play does nothing until a non-empty Source has been set, for example by Load.
            if (m_Media.Source != null && !string.IsNullOrEmpty(m_Media.Source.OriginalString))
            {
                m_IsPlaying = true;
                m_Media.Play();
                m_Timeline.Begin();
                System.Windows.Media.Imaging.BitmapImage img = (System.Windows.Media.Imaging.BitmapImage)m_ImagePlay.GetValue(Image.SourceProperty);
                string source = img.UriSource.AbsoluteUri;
                // Example: "player_play_hover.png" becomes "player_pause_hover.png". The hover
                // suffix survives the swap.
                source = source.Replace("_play", "_pause");
                SetImage(m_ImagePlay, source);
            }
        }

        [ScriptableMember]
        public void Pause()
        {
            m_IsPlaying = false;
            m_Media.Pause();
            // Stopping the storyboard keeps Completed from firing, which ends the Timer_Tick loop
            // until Play calls Begin again.
            m_Timeline.Stop();
            System.Windows.Media.Imaging.BitmapImage img = (System.Windows.Media.Imaging.BitmapImage)m_ImagePlay.GetValue(Image.SourceProperty);
            string source = img.UriSource.AbsoluteUri;
            source = source.Replace("_pause", "_play");
            SetImage(m_ImagePlay, source);
        }

        [ScriptableMember]
        public void SetTheme(string theme)
        {
            // The image path changes at once, but the images are swapped only after the stylesheet
            // finishes loading and Css_StyleLoaded runs.
            m_ImagePath = GetAppPath() + "/Images/" + theme;
            m_Css.LoadStylesheet(GetAppPath() + "/Css/themes/" + theme + ".css");
        }

        private void SetImage(Image img, string source)
        {
            System.Windows.Media.Imaging.BitmapImage imgSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(source, UriKind.Absolute));
            img.SetValue(Image.SourceProperty, imgSource);
        }

        private string GetAppPath()
        {
            string documentUri = System.Windows.Browser.HtmlPage.Document.DocumentUri.ToString();
            // Cuts at the last '/', which drops the page's file name and keeps its folder URL.
            string appPath = documentUri.Substring(0, documentUri.LastIndexOf('/'));
            return appPath.TrimEnd('/');
        }

        private string TimeSpanToString(TimeSpan ts)
        {
            // Hours appear only when they are nonzero and are not padded. Minutes and seconds are
            // padded to two digits. Days are ignored. Example: 75 s gives "01:15", and 1 h 2 m 5 s
            // gives "1:02:05".
            return (ts.Hours > 0 ? ts.Hours.ToString() + ":" : "") +
                (ts.Minutes < 10 ? "0" : "") + ts.Minutes.ToString() + ":" +
                (ts.Seconds < 10 ? "0" : "") + ts.Seconds.ToString();
        }
    }

    /// <summary>
    /// Every value is exposed to script as a property, and both times are carried as strings.
    /// </summary>
    [ScriptableType]
    public class MediaEventArgs : System.EventArgs
    {
        private bool m_PrevTrackEndedNaturally;
        private string m_PrevTrackStartTime;
        private string m_PrevTrackPlayTime;

        [ScriptableMember]
        public bool PrevTrackEndedNaturally { get { return m_PrevTrackEndedNaturally; } set { m_PrevTrackEndedNaturally = value; } }

        [ScriptableMember]
        public string PrevTrackStartTime { get { return m_PrevTrackStartTime; } set { m_PrevTrackStartTime = value; } }

        [ScriptableMember]
        public string PrevTrackPlayTime { get { return m_PrevTrackPlayTime; } set { m_PrevTrackPlayTime = value; } }

        public MediaEventArgs(bool endedNaturally, DateTime startTime, int playTime)
        {
            //local machine's timezone might not be UTC, so convert it to seconds
            m_PrevTrackEndedNaturally = endedNaturally;
            // Convert.ToInt32(double) rounds half to even, so 2500 ms gives "2" and 3500 ms gives
            // "4".
            m_PrevTrackPlayTime = Convert.ToInt32(playTime / 1000.0).ToString();
            // The parse reads the same whether the current culture orders the day or the month
            // first, because both are 1.
            DateTime origin = Convert.ToDateTime("1/1/1970 00:00:00");
            TimeSpan elasped = startTime.Subtract(origin);
            // The result is whole seconds with fractions truncated. Example: 1 day, 1 h, 0 m and 5
            // s gives ((1×24+1)×60+0)×60+5 = 90005.
            m_PrevTrackStartTime = (((((long)elasped.Days * 24 + elasped.Hours) * 60 + elasped.Minutes) * 60) + elasped.Seconds).ToString();
        }
    }
}
