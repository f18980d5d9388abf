/*
 * Renders the browse page for query parameter t (artist, album, track, genre or history) through
 * the single repeater rptCommon, whose templates are loaded on each request. Page_Init settles
 * view state and output caching before Page_Load picks the data and templates. For unfiltered
 * artist and album lists, the ItemDataBound handlers insert first-letter separators and share
 * _LastChar across items. History mode keeps the chosen date in view state, so Date_Click,
 * BindCalendar and the Year, Month and Day handlers work together across postbacks.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using CALRIBEX.DB;
using CALRIBEX.Abstraction;
using CALRIBEX.Templates;

namespace CALRIBEX
{
    public partial class Browse : BasePage
    {
        /// <summary>
        /// Taken from the ListMode cookie, "full" by default, and spliced into template file names,
        /// so its value must match an existing artist_block_ or album_block_ template.
        /// </summary>
        protected string _Mode = "";
        /// <summary>
        /// Key of the previously bound item. Because it starts empty, the first item with a
        /// non-empty name always gets a separator.
        /// </summary>
        private string _LastChar = "";

        /// <summary>
        /// Falls back to the current time until a value is stored, and also whenever view state is
        /// off, as it is outside history mode.
        /// </summary>
        private DateTime CurrentDate
        {
            get
            {
                if (this.ViewState["CurrentDate"] == null) return DateTime.Now;
                return (DateTime)this.ViewState["CurrentDate"];
            }
            set { this.ViewState["CurrentDate"] = value; }
        }

        protected void Page_Init(object sender, EventArgs e)
        {
            // View state is off for every mode except history, which needs CurrentDate to survive
            // postbacks.
            this.EnableViewState = false;

            if (Request.QueryString["t"] == "history")
                this.EnableViewState = true;

            string type = Request.QueryString["t"];
            // Output caching is managed here in code instead of in the page directive.
            bool outputCache = ConfigurationManager.AppSettings["OutputCache"] != null ? bool.Parse(ConfigurationManager.AppSettings["OutputCache"]) : true;
            int outputCacheTime = ConfigurationManager.AppSettings["OutputCacheTime"] != null ? int.Parse(ConfigurationManager.AppSettings["OutputCacheTime"]) : 12;
            // Only full artist and album lists are server-cached. Any id or genre filter falls
            // through to private caching.
            if ((outputCache) && (Request.QueryString["id"] == null) && (Request.QueryString["g"] == null)) // only cache full artist and album lists
            {
                if (type.Equals("artist", StringComparison.CurrentCultureIgnoreCase) || type.Equals("album", StringComparison.CurrentCultureIgnoreCase))
                {
                    TimeSpan t = new TimeSpan(outputCacheTime, 0, 0); //12 hours default
                    Response.Cache.SetExpires(DateTime.Now.Add(t));
                    Response.Cache.SetMaxAge(t);
                    // Query parameters are ignored as cache keys and the user agent and language
                    // do not split entries, so only the "Browsing" custom string varies the cached
                    // copy.
                    Response.Cache.SetCacheability(HttpCacheability.Server);
                    Response.Cache.SetValidUntilExpires(true);
                    Response.Cache.VaryByHeaders.UserAgent = false;
                    Response.Cache.VaryByHeaders.UserLanguage = false;
                    Response.Cache.VaryByParams.IgnoreParams = true;
                    Response.Cache.SetVaryByCustom("Browsing");
                    // Returning here keeps the Private cacheability below from replacing these
                    // server cache settings.
                    return;
                }
            }

            Response.Cache.SetCacheability(HttpCacheability.Private);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            string type = Request.QueryString["t"];
            int id = Request.QueryString["id"] != null ? int.Parse(Request.QueryString["id"]) : 0;
            string genre = Request.QueryString["g"];

            _Mode = Request.Cookies["ListMode"] != null ? Request.Cookies["ListMode"].Value : "full";

            switch (type)
            {
                case "artist":
                    if (!string.IsNullOrEmpty(genre))
                    {
                        heading.InnerText = genre;
                        heading.Visible = true;
                    }
                    List<Artist> artists = MOMDB.GetArtists(genre);

                    rptCommon.Visible = true;
                    // For example, full mode loads artist_block_full.ascx. Header and footer
                    // templates are added only in simple mode, whose separators are table rows.
                    rptCommon.ItemTemplate = LoadTemplate("~/Templates/artist_block_" + _Mode + ".ascx");
                    if (_Mode == "simple")
                    {
                        rptCommon.HeaderTemplate = LoadTemplate("~/Templates/artist_simple_header.ascx");
                        rptCommon.FooterTemplate = LoadTemplate("~/Templates/simple_footer.ascx");
                    }
                    if (id == 0)
                    {
                        rptCommon.ItemDataBound += new RepeaterItemEventHandler(Artist_DataBound);
                    }

                    rptCommon.DataSource = artists;
                    rptCommon.DataBind();
                    break;
                case "album":
                    List<AlbumListItem> albums = null;
                    // A genre filter wins over id. Without one, id 0 lists all albums and a
                    // positive id lists one artist's albums.
                    if (!string.IsNullOrEmpty(genre))
                        albums = MOMDB.GetAlbums(genre);
                    else
                    {
                        albums = MOMDB.GetAlbums(id);
                        // Heading and script take the first album's ArtistName, so they appear
                        // only when at least one album came back.
                        if (id > 0 && albums.Count > 0)
                        {
                            heading.InnerText = albums[0].ArtistName;
                            heading.Visible = true;

                            ArtistInfo.Visible = true;
                            string artist = albums[0].ArtistName;
                            // Encoding stops quotes or backslashes in the name from closing the
                            // single-quoted literal that defines CurrentArtist.
                            artist = HttpUtility.JavaScriptStringEncode(artist);
                            ClientScript.RegisterStartupScript(this.GetType(), "ArtistInfo", "var CurrentArtist = '" + artist + "';", true);
                        }
                    }

                    if (_Mode == "simple")
                    {
                        rptCommon.HeaderTemplate = LoadTemplate("~/Templates/album_simple_header.ascx");
                        rptCommon.FooterTemplate = LoadTemplate("~/Templates/simple_footer.ascx");
                    }
                    if (id == 0)
                    {
                        rptCommon.ItemDataBound += new RepeaterItemEventHandler(Album_DataBound);
                    }
                    rptCommon.ItemTemplate = LoadTemplate("~/Templates/album_block_" + _Mode + ".ascx");
                    rptCommon.DataSource = albums;
                    rptCommon.DataBind();
                    break;
                case "track":
                    plhTrack.Visible = true;
                    heading.InnerText = Translate("songs");
                    heading.Visible = true;
                    btnSearch.Text = Translate("search");
                    cbLyric.Text = Translate("searchlyric");

                    //setup sorting and filter;
                    string sort = !string.IsNullOrEmpty(Request.QueryString["o"]) ? Request.QueryString["o"] : "TrackName";
                    string order = !string.IsNullOrEmpty(Request.QueryString["o"]) ? Request.QueryString["oo"] : "ASC";
                    sort += " " + order;
                    // Query and page come from the posted form, so a first visit shows page 0 with
                    // no filter.
                    string query = Request.Form["txtQuery"];
                    bool lyric = cbLyric.Checked;
                    int maxTrack = 0;

                    int page = string.IsNullOrEmpty(Request.Form["ddlPage"]) ? 0 : int.Parse(Request.Form["ddlPage"]);
                    List<TrackListItem> tracks = MOMDB.GetTracks(EnabledShares, query, lyric, sort, page, 100, out maxTrack);

                    // One entry per 100-track page: 250 matches give 3 pages with values "0" to
                    // "2" and 1-based labels.
                    int pages = Convert.ToInt32(Math.Ceiling(maxTrack / 100.0));
                    for (int i = 0; i < pages; i++)
                    {
                        ddlPage.Items.Add(new ListItem(Translate("paging", i + 1, pages), i.ToString()));
                    }
                    ddlPage.SelectedValue = page.ToString();

                    rptCommon.HeaderTemplate = LoadTemplate("~/Templates/track_header.ascx");
                    rptCommon.FooterTemplate = LoadTemplate("~/Templates/simple_footer.ascx");
                    rptCommon.ItemTemplate = LoadTemplate("~/Templates/track_block.ascx");

                    rptCommon.DataSource = tracks;
                    rptCommon.DataBind();
                    break;
                case "genre":
                    rptCommon.HeaderTemplate = LoadTemplate("~/Templates/genre_header.ascx");
                    rptCommon.FooterTemplate = LoadTemplate("~/Templates/simple_footer.ascx");
                    rptCommon.ItemTemplate = LoadTemplate("~/Templates/genre_block.ascx");

                    rptCommon.DataSource = MOMDB.GetGenres(EnabledShares);
                    rptCommon.DataBind();
                    break;
                case "history":
                    heading.InnerText = Translate("history");
                    heading.Visible = true;
                    plhHistory.Visible = true;

                    BindCalendar();

                    rptCommon.HeaderTemplate = LoadTemplate("~/Templates/track_header.ascx");
                    rptCommon.FooterTemplate = LoadTemplate("~/Templates/simple_footer.ascx");
                    rptCommon.ItemTemplate = LoadTemplate("~/Templates/track_block.ascx");

                    // The current month is bound only on first load. On postbacks Date_Click
                    // rebinds the list.
                    if (!IsPostBack)
                        BindHistory(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), "m");
                    break;
            }


        }

        /// <summary>
        /// A separator is added whenever an album's key differs from the previous album's key, so
        /// each first-character group gets exactly one separator only if the items arrive grouped.
        /// </summary>
        protected void Album_DataBound(object sender, RepeaterItemEventArgs e)
        {
            if ((e.Item.ItemType == ListItemType.Item) || (e.Item.ItemType == ListItemType.AlternatingItem))
            {
                AlbumListItem album = (AlbumListItem)e.Item.DataItem;

                string firstChar = _LastChar;
                if (album.Name.Length > 0)
                {
                    // Key from the lowercased first character: codes 48 to 57 become "0", other
                    // codes below 97 become "#", and the rest stay. "Zoo" gives "z", "9 Lives"
                    // gives "0" and "(Live)" gives "#". An empty name keeps the previous key and
                    // never starts a group.
                    firstChar = album.Name.Substring(0, 1).ToLower();
                    int key = firstChar.ToCharArray()[0];
                    if ((key >= 48) && (key <= 57)) //Numbers
                        firstChar = "0";
                    else
                        if (key < 97) //Special Characters
                            firstChar = "#";
                }

                if (_LastChar != firstChar)
                {
                    if (e.Item.Controls[0] is album_block_full)
                    {
                        HtmlGenericControl anchor = new HtmlGenericControl("a");
                        // Named "Key" plus the code of the uppercased key: "a" gives Key65, "0"
                        // gives Key48 and "#" gives Key35.
                        anchor.Attributes.Add("name", "Key" + (int)firstChar.ToUpper().ToCharArray()[0]);
                        anchor.Attributes.Add("class", "CharSeparator");
                        anchor.InnerHtml = firstChar.ToUpper();
                        e.Item.Controls.AddAt(0, anchor);
                    }
                    else if (e.Item.Controls[0] is album_block_simple)
                    {
                        HtmlTableRow separatorRow = new HtmlTableRow();
                        separatorRow.Attributes.Add("class", "CharSeparator");
                        HtmlTableCell cell = new HtmlTableCell();
                        cell.ColSpan = 5;
                        HtmlGenericControl anchor = new HtmlGenericControl("a");
                        anchor.Attributes.Add("name", "Key" + (int)firstChar.ToUpper().ToCharArray()[0]);
                        anchor.InnerHtml = firstChar.ToUpper();
                        cell.Controls.Add(anchor);
                        separatorRow.Cells.Add(cell);
                        // The repeater has already added the current item when ItemDataBound
                        // fires, so inserting at Count - 1 places the separator row just before it
                        // in the table.
                        e.Item.Parent.Controls.AddAt(e.Item.Parent.Controls.Count - 1, separatorRow);
                    }
                }

                _LastChar = firstChar;
            }
        }

        /// <summary>
        /// Uses the same key rules and anchor names as Album_DataBound, but the simple-mode row
        /// spans three columns.
        /// </summary>
        protected void Artist_DataBound(object sender, RepeaterItemEventArgs e)
        {
            if ((e.Item.ItemType == ListItemType.Item) || (e.Item.ItemType == ListItemType.AlternatingItem))
            {
                Artist artist = (Artist)e.Item.DataItem;

                string firstChar = _LastChar;
                if (artist.Name.Length > 0)
                {
                    firstChar = artist.Name.Substring(0, 1).ToLower();
                    int key = firstChar.ToCharArray()[0];
                    if ((key >= 48) && (key <= 57)) //Numbers
                        firstChar = "0";
                    else
                        if (key < 97) //Special Characters
                            firstChar = "#";
                }
                #region Albums

                // The nested album repeater is bound for every full-mode artist, whether or not a
                // separator follows.
                if (e.Item.Controls[0] is artist_block_full)
                {
                    Repeater rptArtistAlbum = (Repeater)e.Item.Controls[0].FindControl("rptArtistAlbum");
                    rptArtistAlbum.DataSource = artist.Albums;
                    rptArtistAlbum.DataBind();
                }
                #endregion

                if (_LastChar != firstChar)
                {
                    if (e.Item.Controls[0] is artist_block_full)
                    {
                        HtmlGenericControl anchor = new HtmlGenericControl("a");

                        anchor.Attributes.Add("name", "Key" + (int)firstChar.ToUpper().ToCharArray()[0]);
                        anchor.Attributes.Add("class", "CharSeparator");
                        anchor.InnerHtml = firstChar.ToUpper();
                        e.Item.Controls.AddAt(0, anchor);
                    }
                    else if (e.Item.Controls[0] is artist_block_simple)
                    {
                        HtmlTableRow separatorRow = new HtmlTableRow();
                        separatorRow.Attributes.Add("class", "CharSeparator");
                        HtmlTableCell cell = new HtmlTableCell();
                        cell.ColSpan = 3;
                        HtmlGenericControl anchor = new HtmlGenericControl("a");
                        anchor.Attributes.Add("name", "Key" + (int)firstChar.ToUpper().ToCharArray()[0]);
                        anchor.InnerHtml = firstChar.ToUpper();
                        cell.Controls.Add(anchor);
                        separatorRow.Cells.Add(cell);
                        e.Item.Parent.Controls.AddAt(e.Item.Parent.Controls.Count - 1, separatorRow);
                    }
                }

                _LastChar = firstChar;
            }
        }

        private void BindHistory(DateTime date, string datePart)
        {
            rptCommon.DataSource = MOMDB.GetHistory(UserId, date, datePart);
            rptCommon.DataBind();
        }

        protected void Date_Click(object sender, EventArgs e)
        {
            LinkButton lb = (LinkButton)sender;
            // Day clicks keep "d", while year and month clicks switch to "y" and "m"; BindHistory
            // passes this code on.
            string dp = "d";

            switch (lb.CommandName)
            {
                case "Year":
                    dp = "y";
                    int year = int.Parse(lb.CommandArgument);
                    // A year click moves to 1 January of that year, and a month click to the first
                    // of that month in the stored year, so the day and month lists are rebuilt for
                    // the new period.
                    CurrentDate = new DateTime(year, 1, 1);
                    break;
                case "Month":
                    dp = "m";
                    int month = int.Parse(lb.CommandArgument);
                    CurrentDate = new DateTime(CurrentDate.Year, month,1);
                    break;
                case "Day":
                    int day = int.Parse(lb.CommandArgument);
                    CurrentDate = new DateTime(CurrentDate.Year, CurrentDate.Month, day);

                    break;
            }

            BindCalendar();
            BindHistory(CurrentDate, dp);
        }

        /// <summary>
        /// Data items are the strings built by GetYears, hence the parse. The button matching
        /// CurrentDate gets HistorySelected, and the month and day handlers do the same.
        /// </summary>
        protected void Year_DataBound(object sender, RepeaterItemEventArgs e)
        {
            int year = int.Parse((string)e.Item.DataItem);
            if (year == CurrentDate.Year)
                ((LinkButton)e.Item.FindControl("lbYear")).CssClass = "HistorySelected";
        }

        protected void Month_DataBound(object sender, RepeaterItemEventArgs e)
        {
            int month = int.Parse((string)e.Item.DataItem);
            if (month == CurrentDate.Month)
                ((LinkButton)e.Item.FindControl("lbMonth")).CssClass = "HistorySelected";
        }

        protected void Day_DataBound(object sender, RepeaterItemEventArgs e)
        {
            int day = int.Parse((string)e.Item.DataItem);
            if (day == CurrentDate.Day)
                ((LinkButton)e.Item.FindControl("lbDay")).CssClass = "HistorySelected";
        }

        /// <summary>
        /// All three lists come from one play-date list: years from all dates, months limited to
        /// CurrentDate's year, and days to its year and month. Every source is set before any
        /// DataBind.
        /// </summary>
        private void BindCalendar()
        {
            List<DateTime> playDates = MOMDB.GetPlayDates(UserId);
            List<string> years = GetYears(playDates);
            rptYear.DataSource = years;

            List<string> months = GetMonths(playDates, CurrentDate.Year);
            rptMonth.DataSource = months;

            rptDay.DataSource = GetDays(playDates, CurrentDate.Year, CurrentDate.Month);

            rptYear.DataBind();
            rptMonth.DataBind();
            rptDay.DataBind();
        }

        /// <summary>
        /// A year is skipped only when it equals the year of the date just before it, so years
        /// arriving in runs A, A, B, A give A, B, A.
        /// </summary>
        private List<string> GetYears(List<DateTime> dates)
        {
            List<string> years = new List<string>();
            int lastValue = 0;
            for (int i = 0; i < dates.Count; i++)
            {
                if (dates[i].Year != lastValue)
                    years.Add(dates[i].Year.ToString());

                lastValue = dates[i].Year;
            }

            return years;
        }

        /// <summary>
        /// lastValue tracks every date, including dates in other years, so a target-year month is
        /// dropped when the date just before it has the same month number. Months 3, 3, 5 give "3"
        /// and "5".
        /// </summary>
        private List<string> GetMonths(List<DateTime> dates, int year)
        {
            List<string> values = new List<string>();
            int lastValue = 0;
            for (int i = 0; i < dates.Count; i++)
            {
                if (dates[i].Year == year)
                    if (dates[i].Month != lastValue)
                        values.Add(dates[i].Month.ToString());

                lastValue = dates[i].Month;
            }

            return values;
        }

        /// <summary>
        /// Nothing is deduplicated here: two plays on the same day list that day twice.
        /// </summary>
        private List<string> GetDays(List<DateTime> dates, int year, int month)
        {
            List<string> values = new List<string>();
            for (int i = 0; i < dates.Count; i++)
            {
                if (dates[i].Year == year)
                    if (dates[i].Month == month)
                        values.Add(dates[i].Day.ToString());
            }

            return values;
        }
    }
}
