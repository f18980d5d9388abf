/*
 * Exercises the read-only library pages against the shared site, checking the HTML they return
 * and, where state changes, the database. The constructor writes the pager album as tagged MP3
 * files and runs a sync once per test process, guarded by a static flag, so every test can look up
 * its tracks by name. Ids come from small SQL helpers, and postback links are followed by pulling
 * their __doPostBack target out of the HTML. Several tests change shared data (ratings, a disabled
 * track, lyrics, extra artists, the theme) that later tests in the collection can see; only the
 * theme test puts its change back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace CALRIBEX.Tests
{
    /// <summary>
    /// The library screens: Browse (artists, albums, tracks, genres, history, list modes), Load.aspx, Files.aspx,
    /// the image handlers and the theme picker. Besides the fixture's library they use an album of 102 short
    /// tracks, "Pg 000" to "Pg 101" by "Lib Pager", that the first test to run writes and syncs.
    /// </summary>
    [Collection("site")]
    public class LibraryTests
    {
        readonly SiteFixture site;
        /// <summary>
        /// xUnit creates a new instance for each test, so this static flag is what stops the files
        /// being written and synced again within one process.
        /// </summary>
        static bool synced;

        public LibraryTests(SiteFixture site)
        {
            this.site = site;
            if (synced) return;
            // i runs from 0 to 101; names are padded to three digits ("Pg 007") so they sort as
            // text in number order, and the track number passed is i + 1, from 1 to 102.
            for (uint i = 0; i < 102; i++)
                Mp3.Write(Path.Combine(site.Music, "LibTest", "Pg" + i.ToString("000") + ".mp3"), "Lib Pager", "Hundred Songs", "Pg " + i.ToString("000"), "Libtronica", i + 1, 2001, 1);
            // The sync loads the new files into the database before any test queries them.
            site.Admin.Get("DB/Sync.aspx");
            synced = true;
        }

        /// <summary>
        /// First row's first column, cast to long since SQLite hands integers back as long; First
        /// throws when the query finds nothing.
        /// </summary>
        long Id(string query) => (long)site.Sql(query).First().Values.First();
        long Track(string name) => Id("SELECT TrackId FROM tblTrack WHERE TrackName = '" + name + "'");
        long ArtistId(string name) => Id("SELECT ArtistId FROM tblArtist WHERE ArtistName = '" + name + "'");
        long AlbumId(string name) => Id("SELECT AlbumId FROM tblAlbum WHERE AlbumName = '" + name + "'");

        /// <summary>The __doPostBack target of the LinkButton whose text is text.</summary>
        static string Target(string html, string text, string prefix = "")
        {
            // The quote may be raw or encoded as &#39;, and prefix limits matches to targets that
            // start with it, such as "rptDay", so a day link is not taken for a month link with
            // the same number; both texts are escaped so ".." and names match literally.
            var m = Regex.Match(html, "__doPostBack\\((?:'|&#39;)(" + Regex.Escape(prefix) + "[^'&]*)(?:'|&#39;)[^>]*>" + Regex.Escape(text) + "</a>");
            Assert.True(m.Success, "no link " + text);
            return m.Groups[1].Value;
        }

        [Fact]
        public void ArtistsAllAndOfOneGenre()
        {
            var all = site.Admin.Get("Browse.aspx?t=artist");
            // Each artist links to the album list for its id; Key66 is the anchor for letter B
            // (character code 66), as the simple-list test shows.
            Assert.Contains("href=\"Browse.aspx?t=album&amp;id=" + ArtistId("Beatles, The") + "\">Beatles, The</a>", all);
            Assert.Contains("Miles Davis</a>", all);
            Assert.Contains("name=\"Key66\"", all);
            // The g filter keeps only that genre's artists.
            var jazz = site.Admin.Get("Browse.aspx?t=artist&g=Jazz");
            Assert.Contains("Miles Davis</a>", jazz);
            Assert.DoesNotContain("Beatles", jazz);
        }

        [Fact]
        public void AlbumsAllOfOneArtistAndOfOneGenre()
        {
            long abbey = AlbumId("Abbey Road");
            var all = site.Admin.Get("Browse.aspx?t=album");
            Assert.Contains("href=\"Load.aspx?id=" + abbey + "\">Abbey Road</a>", all);
            Assert.Contains("Kind Of Blue</a>", all);
            Assert.Contains("name=\"Key65\"", all);
            var beatles = site.Admin.Get("Browse.aspx?t=album&id=" + ArtistId("Beatles, The"));
            Assert.Contains("Abbey Road</a>", beatles);
            // Filtering by artist also writes its name into a script variable.
            Assert.Contains("var CurrentArtist = 'Beatles, The';", beatles);
            Assert.DoesNotContain("Kind Of Blue", beatles);
            // "\\" in C# is one backslash, so the artist is named Lib & Co\Live.
            site.Sql("INSERT INTO tblArtist(ArtistName, ArtistGenre) VALUES('Lib & Co\\Live', 'Libtronica'), ('Lib Gone', 'Libtronica')");
            // ArtistName <> 'Lib Gone' is 0 for that artist, so its only album is inserted
            // inactive.
            site.Sql("INSERT INTO tblAlbum(ArtistId, AlbumName, AlbumReleaseYear, IsActive) SELECT ArtistId, ArtistName || ' Album', 2001, ArtistName <> 'Lib Gone' FROM tblArtist WHERE ArtistName IN ('Lib & Co\\Live', 'Lib Gone')");
            var amp = site.Admin.Get("Browse.aspx?t=album&id=" + ArtistId("Lib & Co\\Live"));
            // In the heading the ampersand is encoded and the backslash kept; in the script string
            // the backslash is doubled and the ampersand kept.
            Assert.Contains(">Lib &amp; Co\\Live</h2>", amp);
            Assert.Contains("var CurrentArtist = 'Lib & Co\\\\Live';", amp);
            site.Admin.Get("Browse.aspx?t=album&id=" + ArtistId("Lib Gone"));
            // An artist with only an inactive album must still load with status 200.
            Assert.Equal(HttpStatusCode.OK, site.Admin.Status);
            var rock = site.Admin.Get("Browse.aspx?t=album&g=Rock");
            Assert.Contains("Abbey Road</a>", rock);
            Assert.DoesNotContain("Kind Of Blue", rock);
        }

        [Fact]
        public void TracksSearchByNameAndInLyrics()
        {
            // Only Pg 042 gets lyrics, so it can match "submarine" through them alone.
            site.Sql("UPDATE tblTrack SET TrackLyric = 'In the town where I was born, a yellow submarine' WHERE TrackName = 'Pg 042'");
            var b = site.Admin;
            b.Get("Browse.aspx?t=track");
            var byName = b.Submit("btnSearch", "txtQuery", "Come");
            Assert.Contains("Come Together", byName);
            Assert.DoesNotContain("So What", byName);
            // Without cbLyric only names are searched and it is missed; with the box ticked it is
            // found and its neighbour is not.
            Assert.DoesNotContain("Pg 042", b.Submit("btnSearch", "txtQuery", "submarine"));
            var inLyrics = b.Submit("btnSearch", "txtQuery", "submarine", "cbLyric", "on");
            Assert.Contains("Pg 042", inLyrics);
            Assert.DoesNotContain("Pg 041", inLyrics);
        }

        [Fact]
        public void TracksSecondPageLeavesOutDisabledTracks()
        {
            // Disabling Pg 101 leaves 101 visible tracks; the break falls between Pg 099 and Pg
            // 100, so the second page holds Pg 100 but neither the track before it nor the
            // disabled one.
            site.Admin.Get("DB/Update.aspx?a=trackdisable&id=" + Track("Pg 101"));
            var b = site.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
            b.Get("Browse.aspx?t=track");
            var first = b.Submit("btnSearch", "txtQuery", "Lib Pager");
            Assert.Contains("Page 2 of 2", first);
            Assert.Contains("Pg 099", first);
            // No button is named; the page drop-down value "1" picks the second page, as "Page 2
            // of 2" and its rows show.
            var second = b.Submit(null, "ddlPage", "1");
            Assert.Contains("Pg 100", second);
            Assert.DoesNotContain("Pg 099", second);
            Assert.DoesNotContain("Pg 101", second);
        }

        [Fact]
        public void TracksSortOrderReversed()
        {
            var b = site.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
            var asc = b.Get("Browse.aspx?t=track&o=TrackName&oo=ASC");
            // The sorted column's header flips oo to DESC while other columns link with ASC;
            // IndexOf positions in the HTML check the row order.
            Assert.Contains("href=\"Browse.aspx?t=track&amp;o=TrackName&amp;oo=DESC\"", asc);
            Assert.Contains("href=\"Browse.aspx?t=track&amp;o=ArtistName&amp;oo=ASC\"", asc);
            Assert.True(asc.IndexOf("Pg 049") < asc.IndexOf("Pg 050"));
            var desc = b.Get("Browse.aspx?t=track&o=TrackName&oo=DESC");
            Assert.Contains("href=\"Browse.aspx?t=track&amp;o=TrackName&amp;oo=ASC\"", desc);
            Assert.True(desc.IndexOf("Pg 050") < desc.IndexOf("Pg 049"));
        }

        [Fact]
        public void GenresLinkToTheirArtistsAndAlbums()
        {
            var html = site.Admin.Get("Browse.aspx?t=genre");
            Assert.Contains("href=\"Browse.aspx?t=artist&amp;g=Rock\"", html);
            Assert.Contains("href=\"Browse.aspx?t=album&amp;g=Jazz\"", html);
            Assert.Contains("<td>Libtronica</td>", html);
            // a day or more keeps its hours, even when they are none
            site.Sql("INSERT INTO tblArtist(ArtistName, ArtistGenre, ArtistDuration) VALUES('Lib Marathon', 'Marathon', 86525)");
            site.Sql("INSERT INTO tblAlbum(ArtistId, AlbumName, AlbumReleaseYear) SELECT ArtistId, 'Marathon Album', 2001 FROM tblArtist WHERE ArtistName = 'Lib Marathon'");
            // 86525 seconds is 86400 + 125: one day, no hours, two minutes and five seconds, shown
            // as "01:00:02:05"; whitespace is collapsed so the two cells match across lines.
            Assert.Matches("<td>Marathon</td>.*?<td>01:00:02:05</td>", Regex.Replace(site.Admin.Get("Browse.aspx?t=genre"), "\\s+", " "));
            Assert.Contains("01:00:02:05", site.Admin.Get("Browse.aspx?t=artist&g=Marathon"));
        }

        [Fact]
        public void HistoryShowsAPlayedTrackByYearMonthAndDay()
        {
            var b = site.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
            // tp=1 with the track id records a play, answered with JSON status OK.
            Assert.Contains("\"status\":\"OK\"", b.Get("DB/Update.aspx?a=trackplayed&tp=1&id=" + Track("Pg 007")));
            var now = DateTime.Now;
            // Without parameters the history shows the current month with the current year
            // highlighted; the postbacks below click the year, the month and the day in turn, each
            // picked by its repeater prefix, and the track stays listed at every level.
            var month = b.Get("Browse.aspx?t=history");
            Assert.Contains("Pg 007", month);
            Assert.Matches("class=\"HistorySelected\"[^>]*>" + now.Year + "</a>", month);
            var year = b.PostBack(Target(month, now.Year.ToString(), "rptYear"));
            Assert.Contains("Pg 007", year);
            var month2 = b.PostBack(Target(year, now.Month.ToString(), "rptMonth"));
            Assert.Contains("Pg 007", month2);
            var day = b.PostBack(Target(month2, now.Day.ToString(), "rptDay"));
            Assert.Contains("Pg 007", day);
            Assert.Matches("class=\"HistorySelected\"[^>]*>" + now.Day + "</a>", day);
        }

        [Fact]
        public void SimpleListModeShowsRowsApartFromFull()
        {
            site.Admin.Get("Browse.aspx?t=artist");
            var b = site.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
            // Only this browser carries the ListMode cookie; the fixture's admin browser, without
            // it, gets no SimpleList markup.
            b.Cookies.Add(new Uri(site.BaseUrl), new Cookie("ListMode", "simple"));
            var artists = b.Get("Browse.aspx?t=artist");
            // In simple mode each letter gets a separator row spanning the table, three columns
            // for artists and five for albums.
            Assert.Contains("<tr class=\"CharSeparator\"><td colspan=\"3\"><a name=\"Key66\">B</a></td>", artists);
            Assert.Contains("Beatles, The</a></td>", artists);
            var albums = b.Get("Browse.aspx?t=album");
            Assert.Contains("<td colspan=\"5\"><a name=\"Key65\">A</a>", albums);
            Assert.Contains("Abbey Road</a></td>", albums);
            Assert.DoesNotContain("SimpleList", site.Admin.Get("Browse.aspx?t=artist"));
        }

        [Fact]
        public void LoadChecksTheTracksRatedAboveTwo()
        {
            long low = Track("Pg 001"), high = Track("Pg 000");
            // Ratings 2 and 3 go either side of the rule; each checkbox is found by its value, the
            // track id.
            site.Admin.Get("DB/Update.aspx?a=rating&r=2&id=" + low);
            site.Admin.Get("DB/Update.aspx?a=rating&r=3&id=" + high);
            var html = site.Admin.Get("Load.aspx?id=" + AlbumId("Hundred Songs"));
            Assert.Contains("<h2>Hundred Songs</h2>", html);
            Assert.Contains("checked", Regex.Match(html, "<input[^>]*value=\"" + high + "\"[^>]*>").Value);
            Assert.DoesNotContain("checked", Regex.Match(html, "<input[^>]*value=\"" + low + "\"[^>]*>").Value);
        }

        [Fact]
        public void FilesGoesFromTheSharesToAFolderAndBack()
        {
            var b = site.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
            // The top level lists the shares and has no ".." link; the share is picked by the last
            // segment of the music folder path.
            var root = b.Get("Files.aspx");
            Assert.DoesNotContain(">..</a>", root);
            var share = b.PostBack(Target(root, Path.GetFileName(site.Music)));
            Assert.Contains(">Miles Davis</a>", share);
            var beatles = b.PostBack(Target(share, "Beatles"));
            var album = b.PostBack(Target(beatles, "Abbey Road"));
            Assert.Contains("<li>01</li>", album);
            Assert.Contains("<li>02</li>", album);
            // Each ".." goes one folder up; from a share's top folder it goes back to the share
            // list, again without "..".
            var up = b.PostBack(Target(album, ".."));
            Assert.Contains(">Abbey Road</a>", up);
            Assert.DoesNotContain("<li>01</li>", up);
            Assert.Contains(">Miles Davis</a>", b.PostBack(Target(up, "..")));
            Assert.DoesNotContain(">..</a>", b.PostBack(Target(b.Html, "..")));
        }

        [Fact]
        public void ImagesAreScaledAndTinted()
        {
            var load = site.Admin.Get("Load.aspx?id=" + AlbumId("Hundred Songs"));
            // The src is HTML-decoded so &amp; becomes &; an album without a cover asks for
            // Images/case.jpg at size 150.
            var src = WebUtility.HtmlDecode(Regex.Match(load, "src=\"(Utility/ScaledImage.ashx[^\"]*)\"").Groups[1].Value);
            Assert.Equal("Utility/ScaledImage.ashx?cover=Images/case.jpg&size=150", src);
            // a cover that no file holds is the case placeholder (8 x 7) scaled to the size asked for
            var jpeg = site.Admin.GetBytes("Utility/ScaledImage.ashx?cover=DB/Cache/Covers/0.jpg&size=80", out var response);
            Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
            // FF C0 opens the JPEG baseline frame header, with height at offsets 5–6 and width at
            // 7–8, big-endian; 8 x 7 scaled to 80 wide gives 80 x 70. The range stops 8 short of
            // the end so sof + 8 stays inside the array.
            int sof = Enumerable.Range(0, jpeg.Length - 8).First(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xC0);
            Assert.Equal(70, jpeg[sof + 5] * 256 + jpeg[sof + 6]);
            Assert.Equal(80, jpeg[sof + 7] * 256 + jpeg[sof + 8]);
            var png = site.Admin.GetBytes("Utility/Opacity.ashx?o=30&c=FF0000", out response);
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            // Byte 19 is the last byte of the PNG's big-endian width in its IHDR header, expected
            // to be 5.
            Assert.Equal(5, png[19]);
        }

        [Fact]
        public void ThemeIsSavedAndReadBack()
        {
            var b = site.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
            var main = b.Get("Default.aspx");
            Assert.Contains("<option value=\"blue\">Ocean Blue</option>", main);
            Assert.Contains("window.CALRIBEX.SetTheme(this.options[this.options.selectedIndex].value);", main);
            var script = b.Get("Scripts/CALRIBEX.js");
            Assert.Contains("window.CALRIBEX.SetTheme = function", script);
            // The finally block sets the theme back to green even when an assertion fails, so
            // later tests on the shared site see green again.
            try
            {
                // what SetTheme asks of the site
                b.Get("DB/JSON/Settings.aspx?a=settheme&t=blue");
                b.Get("DB/JSON/Session.aspx?k=CALRIBEXTheme&v=blue&p=true&h=8760");
                // After both requests, pages link blue.css and the settings load returns it, while
                // the fixture's admin browser still gets green.css.
                Assert.Contains("href=\"Css/themes/blue.css\"", b.Get("Default.aspx"));
                Assert.Contains("href=\"Css/themes/blue.css\"", b.Get("Browse.aspx?t=album"));
                Assert.Contains("\"Theme\":\"blue\"", b.Get("DB/JSON/Settings.aspx?a=load"));
                Assert.Contains("/* name=Ocean Blue */", b.Get("Css/themes/blue.css"));
                Assert.Contains("href=\"Css/themes/green.css\"", site.Admin.Get("Browse.aspx?t=album"));
            }
            finally { b.Get("DB/JSON/Settings.aspx?a=settheme&t=green"); }
        }
    }
}
