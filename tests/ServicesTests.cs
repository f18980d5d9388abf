/*
 * Tests the pages that relay or reshape answers from Last.fm, lyric sites, Wikipedia, Flickr and a
 * video search, comparing their output with exact expected strings. The constructor adds one extra
 * synced track once, so these tests have a track with a known artist, album and 40-second
 * duration. LastFmAccount stores an account before the scrobble tests; Scrobbled then reads that
 * user's recent tracks from the service side through a proxy on the fixture's services port, so a
 * submission can be checked where it arrived.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace CALRIBEX.Tests
{
    /// <summary>The pages that call outside services, run against the stand-in in stubs/services (data.json).</summary>
    [Collection("site")]
    public class ServicesTests
    {
        readonly SiteFixture site;

        public ServicesTests(SiteFixture site)
        {
            this.site = site;
            // TrackId returns 0 when no row matches, and xUnit builds a new instance for every
            // test, so the file is written and Sync run only the first time.
            if (TrackId("Stand-In Blues") == 0)
            {
                // The file is written inside the Music share so that the sync below imports it
                // into tblTrack.
                Mp3.Write(Path.Combine(site.Music, "Loopback Band", "Proxy Nights", "01.mp3"), "Loopback Band", "Proxy Nights", "Stand-In Blues", "Rock", 1, 2009, 40);
                site.Admin.Get("DB/Sync.aspx");
            }
        }

        /// <summary>
        /// The cast requires TrackId to come back as a 64-bit integer; FirstOrDefault turns no
        /// match into 0.
        /// </summary>
        long TrackId(string name) => site.Sql("SELECT TrackId FROM tblTrack WHERE TrackName = '" + name + "'").Select(r => (long)r["TrackId"]).FirstOrDefault();

        /// <summary>
        /// Unix time in seconds, the form the scrobble page takes for ts.
        /// </summary>
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Saves the admin's Last.fm account and signs in again, so the ticket carries it.</summary>
        Browser LastFmAccount(string user, string password)
        {
            // The password is URL-escaped because it holds spaces; the user names passed in need
            // no escaping.
            site.Admin.Get("DB/JSON/Settings.aspx?a=save&LastFmUser=" + user + "&LastFmPassword=" + Uri.EscapeDataString(password) + "&LastFmEnabled=true");
            return site.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
        }

        string Scrobbled(string user)
        {
            using (var c = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:" + site.ServicesPort) }))
                return c.GetStringAsync("http://ws.audioscrobbler.com/1.0/user/" + user + "/recenttracks.xml").GetAwaiter().GetResult();
        }

        [Fact]
        public void LastFmGivesSimilarArtistsTopAlbumsAndTopTracks()
        {
            var similar = site.Admin.Get("DB/JSON/LastFm.aspx?ac=similar&a=Miles Davis");
            // The first similar artist must come first with its image and page URLs; the rest are
            // only checked for one entry and for how the list ends.
            Assert.StartsWith("{Result:[{Artist:'Chet Baker',Image:'http://userserve-ak.last.fm/serve/160/Chet+Baker.jpg',Url:'http://www.last.fm/music/Chet+Baker'}", similar);
            Assert.Contains("{Artist:'The Beatles',", similar);
            Assert.EndsWith("'}]}", similar);
            // ", The" is moved to the front, "&" becomes "And"
            Assert.Equal("{Result:[{Album:'Abbey Road',Image:'http://userserve-ak.last.fm/serve/64/Abbey+Road.jpg'},{Album:'Revolver',Image:'http://userserve-ak.last.fm/serve/64/Revolver.jpg'},{Album:'Let It Be',Image:'http://userserve-ak.last.fm/serve/64/Let+It+Be.jpg'}]}",
                site.Admin.Get("DB/JSON/LastFm.aspx?ac=topalbums&a=Beatles, The"));
            // The & is escaped in the request; the answer lists track names in the order served.
            Assert.Equal("{Result:['The Boxer','Cecilia']}", site.Admin.Get("DB/JSON/LastFm.aspx?ac=toptracks&a=" + Uri.EscapeDataString("Simon & Garfunkel")));
            Assert.Equal("{Result:[]}", site.Admin.Get("DB/JSON/LastFm.aspx?ac=similar&a=Nobody Known"));
            // Counts entries: splitting on "{Album:" gives one more piece than there are albums,
            // so 10 albums give 11 pieces.
            Assert.Equal(10, site.Admin.Get("DB/JSON/LastFm.aspx?ac=topalbums&a=Frank Zappa").Split("{Album:").Length - 1);
        }

        [Fact]
        public void LastFmRecommendsFromTheUsersHistoryAndMarksArtistsInTheLibrary()
        {
            // A fresh sign-in gives a browser whose history includes the play made next.
            var b = site.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
            // The play is recorded in the admin's history, and the recommendations are built from
            // that history.
            b.Get("DB/Update.aspx?a=trackplayed&id=" + TrackId("So What") + "&tp=16");
            var result = b.Get("DB/JSON/LastFm.aspx?ac=recommend&a=");
            Assert.Contains("{Artist:'Chet Baker',Exists:false}", result);
            // Artists already in the library come back with Exists:true and the library's own name
            // form, "Beatles, The"; others have Exists:false.
            Assert.Contains("{Artist:'Beatles, The',Exists:true}", result);
            Assert.True(result.IndexOf("Chet Baker") < result.IndexOf("Beatles, The"));
        }

        [Fact]
        public void LyricsComeFromLyricWikiThenLyricsflyThenLyricWikiWithTheMovedAndAreStored()
        {
            string Lyrics(long id) => JsonDocument.Parse(site.Admin.Get("DB/JSON/Lyrics.aspx?id=" + id)).RootElement.GetProperty("lyrics").GetString();
            var come = TrackId("Come Together");
            var first = Lyrics(come);
            Assert.Equal("Here come old flat-top<br/>He come \"groovin'\" up slowly", first);
            // The stored copy keeps plain line breaks; only the reply turns them into <br/>.
            Assert.Equal("Here come old flat-top\nHe come \"groovin'\" up slowly", site.Sql("SELECT TrackLyric FROM tblTrack WHERE TrackId = " + come).Single()["TrackLyric"]);
            // The second call returns the same text, from the stored copy.
            Assert.Equal(first, Lyrics(come));

            var blues = TrackId("Stand-In Blues");
            Assert.Equal("Every request goes round<br/>through the stand-in town", Lyrics(blues));
            Assert.Contains("Something in the way she moves<br/>", Lyrics(TrackId("Something")));

            // stored lyrics come back without asking the services, as text, whatever their line ends
            site.Sql("UPDATE tblTrack SET TrackLyric = 'Kept\r\nhere\\there' WHERE TrackId = " + blues);
            // Only "\n" is replaced, so "Kept\r\nhere" becomes "Kept\r<br/>here" and the backslash
            // is returned unchanged.
            Assert.Equal("Kept\r<br/>here\\there", Lyrics(blues));
            site.Admin.GetBytes("DB/JSON/Lyrics.aspx?id=" + blues, out HttpResponseMessage response);
            // The reply is parsed as JSON above, yet is served with a text/plain content type.
            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);

            // When no service has lyrics, the reply is a message and nothing is stored; IFNULL
            // makes NULL and empty count alike.
            Assert.Equal("No lyrics found.", Lyrics(TrackId("So What")));
            Assert.Equal("", site.Sql("SELECT IFNULL(TrackLyric, '') AS L FROM tblTrack WHERE TrackName = 'So What'").Single()["L"]);
        }

        [Fact]
        public void ScrobbleSendsNowPlayingAndSubmissionsForTheSavedAccount()
        {
            var b = LastFmAccount("calribex_fan", "scrobble me");
            var id = TrackId("Stand-In Blues");
            Assert.Equal("{\"status\":\"OK\"}", b.Get("DB/JSON/Scrobble.aspx?mode=nowplaying&id=" + id));
            // A start 45 seconds ago with 40 seconds played; the same ts must appear as uts in the
            // recent tracks.
            var ts = Now - 45;
            Assert.Equal("{\"status\":\"OK\"}", b.Get("DB/JSON/Scrobble.aspx?mode=submit&id=" + id + "&ts=" + ts + "&tp=40"));
            Assert.Contains("<artist>Loopback Band</artist><name>Stand-In Blues</name><album>Proxy Nights</album><date uts=\"" + ts + "\">", Scrobbled("calribex_fan"));
        }

        [Fact]
        public void ScrobbleRefusesShortPlaysWrongPasswordsAndMissingModeAndKeepsFailedSubmissions()
        {
            // Without a mode the page answers ModeNotSet before looking at the track.
            Assert.Equal("{\"status\":\"ModeNotSet\"}", site.Admin.Get("DB/JSON/Scrobble.aspx?id=1"));
            var b = LastFmAccount("calribex_fan", "scrobble me");
            Assert.Equal("{\"status\":\"TrackNotFound\"}", b.Get("DB/JSON/Scrobble.aspx?mode=submit&id=999999&ts=" + Now + "&tp=40"));
            Assert.Equal("{\"status\":\"PlaytimeError\"}", b.Get("DB/JSON/Scrobble.aspx?mode=submit&id=" + TrackId("Come Together") + "&ts=" + Now + "&tp=20"));
            Assert.Equal("{\"status\":\"PlaytimeError\"}", b.Get("DB/JSON/Scrobble.aspx?mode=submit&id=" + TrackId("Stand-In Blues") + "&ts=" + Now + "&tp=10"));

            // a start time in the future is refused by last.fm; the page keeps it and sends it with the next good one
            var id = TrackId("Stand-In Blues");
            var early = Now + 2;
            Assert.StartsWith("{\"status\":\"FAILED ", b.Get("DB/JSON/Scrobble.aspx?mode=submit&id=" + id + "&ts=" + early + "&tp=40"));
            Assert.DoesNotContain("uts=\"" + early + "\"", Scrobbled("calribex_fan"));
            // Waits until the refused start time lies in the past, so it is accepted when resent
            // with the next submission.
            System.Threading.Thread.Sleep(3000);
            var late = Now - 1;
            Assert.Equal("{\"status\":\"OK\"}", b.Get("DB/JSON/Scrobble.aspx?mode=submit&id=" + id + "&ts=" + late + "&tp=40"));
            var recent = Scrobbled("calribex_fan");
            Assert.Contains("uts=\"" + early + "\"", recent);
            Assert.Contains("uts=\"" + late + "\"", recent);

            // Saving a wrong password replaces the stored account, so the handshake fails and
            // nowplaying reports BADAUTH.
            var wrong = LastFmAccount("calribex_fan", "not it");
            Assert.Equal("{\"status\":\"BADAUTH\"}", wrong.Get("DB/JSON/Scrobble.aspx?mode=nowplaying&id=" + id));
        }

        [Fact]
        public void WikipediaSearchesAndCachesTheArtistArticle()
        {
            // The search reply is a JSON array of article titles, passed on as served.
            Assert.Equal("[\"Miles Davis\",\"Miles Dewey Davis\",\"Miles Davis Quintet\"]", site.Admin.Get("DB/JSON/Wikipedia.aspx?a=search&q=Miles"));

            var article = site.Admin.Get("DB/JSON/Wikipedia.aspx?ar=Miles Davis&q=Miles Dewey Davis");
            // Article links are made absolute under en.wikipedia.org and outside links are kept,
            // and every link gets target="_blank"; quotes are escaped for the JSON string.
            Assert.Equal("{Content:\"<b>Miles Dewey Davis III</b> was an American <a href=\\\"http://en.wikipedia.org/wiki/jazz\\\" target=\\\"_blank\\\">jazz</a> trumpeter. "
                + "He led the <i>cool jazz</i> movement's <a href=\\\"http://en.wikipedia.org/wiki/Kind of Blue\\\" target=\\\"_blank\\\">best-selling record</a>. "
                + "See <a href=\\\"http://www.milesdavis.com\\\" target=\\\"_blank\\\">the official site</a>.\"}", article);
            // The cache value is "ticks|article"; the ticks must be more than six days ahead, so a
            // cached article is kept for about a week.
            var cached = (string)site.Sql("SELECT ArtistWiki FROM tblArtist WHERE ArtistName = 'Miles Davis'").Single()["ArtistWiki"];
            Assert.True(new DateTime(long.Parse(cached.Split('|')[0])) > DateTime.Now.AddDays(6));
            // the second time comes from tblArtist, whatever is asked for
            Assert.Equal(article, site.Admin.Get("DB/JSON/Wikipedia.aspx?ar=Miles Davis&q=No Such Page"));
            // a title with an ampersand is asked for whole; the article's own tags stay text
            Assert.Equal("{Content:\"<b>Simon & Garfunkel</b> were an American folk duo.&lt;br /&gt;They met at school.\"}",
                site.Admin.Get("DB/JSON/Wikipedia.aspx?ar=Simon&q=" + Uri.EscapeDataString("Simon & Garfunkel")));
        }

        [Fact]
        public void FlickrGivesPublicPhotosInTheirLargestSizeUpTo1200()
        {
            var photos = site.Admin.Get("DB/JSON/Flickr.aspx?a=Miles Davis");
            // Each photo gives a thumbnail URL and one large URL; the first uses the _b size and
            // the second _o, so the size chosen depends on the photo. Apostrophes in titles are
            // escaped as \'.
            Assert.Equal("{Result:[{ThumbUrl:'http://farm4.static.flickr.com/3001/5001_a1b2c3_s.jpg',LargeUrl:'http://farm4.static.flickr.com/3001/5001_a1b2c3_b.jpg',WebUrl:'http://www.flickr.com/photos/41@N01/5001/',Title:'Miles on stage'},"
                + "{ThumbUrl:'http://farm4.static.flickr.com/3002/5002_d4e5f6_s.jpg',LargeUrl:'http://farm4.static.flickr.com/3002/5002_d4e5f6_o.jpg',WebUrl:'http://www.flickr.com/photos/42@N01/5002/',Title:'Miles\\' trumpet'}]}", photos);
            Assert.Equal("{Result:[]}", site.Admin.Get("DB/JSON/Flickr.aspx?a=Kind of Blue"));
            // A backslash in a title comes back doubled.
            Assert.EndsWith(",Title:'Zappa \\\\ Beefheart'}]}", site.Admin.Get("DB/JSON/Flickr.aspx?a=Frank Zappa"));
            Assert.Equal("{Result:[]}", site.Admin.Get("DB/JSON/Flickr.aspx?a=Nobody Known"));
        }

        [Fact]
        public void VideoPassesTheMusicVideoSearchThrough()
        {
            var feed = site.Admin.Get("DB/JSON/Video.aspx?q=miles davis");
            // The feed is passed on as served, including its "$t" text keys; entries that do not
            // belong to the music video search must be absent.
            Assert.Contains("\"$t\": \"Miles Davis - So What (Kind of Blue)\"", feed);
            Assert.Contains("\"$t\": \"Miles Davis Quintet live 1967\"", feed);
            Assert.DoesNotContain("interview", feed);
            Assert.DoesNotContain("Come Together", feed);
        }
    }
}
