/*
 * Drives the admin pages of a running site through a scripted browser and checks each result both
 * in the returned HTML and directly in the SQLite database through site.Sql. All tests share one
 * SiteFixture through the "site" collection, so rows one test leaves behind are visible to the
 * next, and each test creates its own distinct names. The static helpers find a grid row by its
 * text, pull the __doPostBack target and argument out of one of its links and post them back with
 * extra form fields; this is how Edit, Update, Delete and Enable are clicked. The two upgrade
 * tests work on separate copies of the site instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CALRIBEX.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, all against the same fixture
    /// instance.
    /// </summary>
    [Collection("site")]
    public class AdminTests
    {
        readonly SiteFixture site;
        public AdminTests(SiteFixture site) { this.site = site; }

        /// <summary>The grid row that shows text, and a click on its link (Edit, Update, Delete).</summary>
        static string Row(string html, string text) => Regex.Matches(html, "<tr.*?</tr>", RegexOptions.Singleline).Cast<Match>().First(m => m.Value.Contains(text)).Value;
        /// <summary>
        /// Row takes the first lazily matched &lt;tr&gt;…&lt;/tr&gt; containing text (Singleline
        /// lets a row span lines), and First throws when no row contains it.
        /// </summary>
        static string Click(Browser b, string text, string link, params string[] fields)
        {
            // The link's quotes arrive HTML-encoded as &#39;, and its anchor text must be link; if
            // nothing matches, both groups are empty strings.
            var m = Regex.Match(Row(b.Html, text), "__doPostBack\\(&#39;([^&]*)&#39;,&#39;([^&]*)&#39;\\)\">" + link + "<");
            // Fields are name, value pairs posted along with the event target and argument.
            return b.PostBack(m.Groups[1].Value, m.Groups[2].Value, fields);
        }
        /// <summary>
        /// Returns the name attributes, in document order, of the row's input tags whose type is
        /// exactly the one given, so index 0 of "text" is the row's first text box.
        /// </summary>
        static string[] Inputs(string row, string type) => Regex.Matches(row, "<input[^>]*>").Cast<Match>().Where(m => m.Value.Contains("type=\"" + type + "\"")).Select(m => Regex.Match(m.Value, "name=\"([^\"]*)\"").Groups[1].Value).ToArray();
        /// <summary>
        /// Single throws unless the query yields exactly one row with exactly one column.
        /// </summary>
        static object Scalar(SiteFixture s, string sql) => s.Sql(sql).Single().Values.Single();
        /// <summary>
        /// A failed sign-in leaves the browser on Auth.aspx, so any other path counts as signed in.
        /// </summary>
        static bool SignedIn(Browser b) => !b.Url.AbsolutePath.EndsWith("Auth.aspx");

        [Fact]
        public void SharesAreAddedEditedAndDeletedAndDisabledTracksReenabled()
        {
            // The track sits in a subfolder of the new share, so it can move when that subfolder
            // later becomes a share of its own.
            string root = Path.Combine(site.Work, "admin-shares"), child = Path.Combine(root, "Child");
            Mp3.Write(Path.Combine(child, "01.mp3"), "Admin Tester", "Share Album", "Share Song", "Rock", 1, 2001, 5);
            var b = site.Admin;
            b.Get("DB/Shares.aspx");
            // The root goes in with a trailing slash, yet the lookup below matches ShareDirectory
            // without it and with parent 0, so the query expects the path stored trimmed and as a
            // top-level share.
            b.Submit("Button1", "txtName", "AdminRoot", "txtPath", root + "/", "txtPriority", "7");
            int rootId = Convert.ToInt32(site.Sql("SELECT ShareId FROM tblShares WHERE ShareDirectory = '" + root + "' AND ShareParentId = 0 AND SharePriority = 7").Single()["ShareId"]);
            // a folder beside it whose name begins with its name is no child of it
            b.Submit("Button1", "txtName", "AdminSibling", "txtPath", root + "-old", "txtPriority", "1");
            Assert.Equal(0L, Scalar(site, "SELECT ShareParentId FROM tblShares WHERE ShareDirectory = '" + root + "-old'"));
            // Deleted at once, so the sync below only has the root as a share over the new file.
            Click(b, root + "-old", "Delete");
            // Visiting Sync.aspx runs a sync, after which the track must belong to the root share.
            b.Get("DB/Sync.aspx");
            var track = site.Sql("SELECT TrackId, ShareId FROM tblTrack WHERE TrackName = 'Share Song'").Single();
            Assert.Equal(rootId, Convert.ToInt32(track["ShareId"]));

            b.Get("DB/Shares.aspx");
            // Adding the subfolder as a share makes the root its parent and moves the already
            // synced track onto it without another sync.
            b.Submit("Button1", "txtName", "AdminChild", "txtPath", child, "txtPriority", "3");
            var share = site.Sql("SELECT ShareId, ShareParentId FROM tblShares WHERE ShareDirectory = '" + child + "'").Single();
            Assert.Equal(rootId, Convert.ToInt32(share["ShareParentId"]));
            Assert.Equal(share["ShareId"], site.Sql("SELECT ShareId FROM tblTrack WHERE TrackName = 'Share Song'").Single()["ShareId"]);

            Click(b, child, "Edit");
            var edit = Row(b.Html, ">Update<");
            Assert.Contains(child, edit);
            var texts = Inputs(edit, "text");
            // Edit turns the row into one with an Update link; its first two text boxes get the
            // name and priority, and null for the first checkbox leaves it unchecked, which the
            // query expects to store as ShareEnabled 0.
            Click(b, ">Update<", "Update", texts[0], "AdminKid", texts[1], "4", Inputs(edit, "checkbox")[0], null);
            var saved = site.Sql("SELECT ShareName, SharePriority, ShareEnabled FROM tblShares WHERE ShareId = " + share["ShareId"]).Single();
            // SQLite integers come back as long, hence 4L and 0L in the compared tuple.
            Assert.Equal(("AdminKid", 4L, 0L), ((string)saved["ShareName"], (long)saved["SharePriority"], (long)saved["ShareEnabled"]));
            Assert.Contains("AdminKid", b.Html);

            // The blTracks postback switches the shares page to its list of disabled tracks, whose
            // row for the song names the share it belongs to.
            b.Get("DB/Update.aspx?a=trackdisable&id=" + track["TrackId"]);
            b.Get("DB/Shares.aspx");
            b.PostBack("blTracks");
            Assert.Contains("AdminKid", Row(b.Html, "Share Song"));
            // Enabling clears TrackDisabled and drops the row from that list.
            Click(b, "Share Song", "Enable");
            Assert.Equal(0L, site.Sql("SELECT TrackDisabled FROM tblTrack WHERE TrackName = 'Share Song'").Single()["TrackDisabled"]);
            Assert.DoesNotContain("Share Song", b.Html);

            // lbShares switches back to the share grid before deleting.
            b.PostBack("lbShares");
            Click(b, child, "Delete");
            // Deleting the child hands its track back to the parent share rather than removing it.
            Assert.Equal(rootId, Convert.ToInt32(site.Sql("SELECT ShareId FROM tblTrack WHERE TrackName = 'Share Song'").Single()["ShareId"]));
            Click(b, root, "Delete");
            // After deleting the root no share directory starts with its path, its track is gone,
            // and the fixture's own music share is still there exactly once.
            Assert.Empty(site.Sql("SELECT * FROM tblShares WHERE ShareDirectory LIKE '" + root + "%'"));
            Assert.DoesNotContain(">AdminRoot<", b.Html);
            Assert.Empty(site.Sql("SELECT * FROM tblTrack WHERE TrackName = 'Share Song'"));
            Assert.Single(site.Sql("SELECT * FROM tblShares WHERE ShareDirectory = '" + site.Music + "'"));
        }

        [Fact]
        public void UsersAreAddedEditedAndDeletedAndNonAdminsRefused()
        {
            var b = site.Admin;
            b.Get("DB/Users.aspx");
            // The new user signs in, but each of the four admin pages answers it with
            // "Unauthorized!".
            b.Submit("btnAdd", "txtUsername", "carol4", "txtPassword", "c-one");
            var carol = site.SignIn("carol4", "c-one");
            Assert.True(SignedIn(carol));
            foreach (var page in new[] { "DB/Shares.aspx", "DB/Users.aspx", "DB/SqlConsole.aspx", "DB/Sync.aspx" })
                Assert.Contains("Unauthorized!", carol.Get(page));

            Click(b, ">carol4<", "Edit");
            var edit = Row(b.Html, ">Update<");
            var texts = Inputs(edit, "text");
            // Renames, leaves the password box empty and ticks the admin checkbox with "on"; the
            // old password still works afterwards, so an empty password box keeps the stored one.
            Click(b, ">Update<", "Update", texts[0], "carol4b", texts[1], "", Inputs(edit, "checkbox")[0], "on");
            Assert.Equal(1L, site.Sql("SELECT IsAdmin FROM tblUser WHERE UserName = 'carol4b'").Single()["IsAdmin"]);
            Assert.True(SignedIn(site.SignIn("carol4b", "c-one")));

            Click(b, ">carol4b<", "Edit");
            edit = Row(b.Html, ">Update<");
            texts = Inputs(edit, "text");
            // Only the two text boxes are posted; the new password replaces the old one, which
            // then fails.
            Click(b, ">Update<", "Update", texts[0], "carol4b", texts[1], "c-two");
            Assert.True(SignedIn(site.SignIn("carol4b", "c-two")));
            Assert.False(SignedIn(site.SignIn("carol4b", "c-one")));

            Click(b, ">carol4b<", "Delete");
            Assert.Empty(site.Sql("SELECT * FROM tblUser WHERE UserName = 'carol4b'"));
            // The user is an admin, but the fixture's administrator remains, so the delete goes
            // through without the last-admin message.
            Assert.DoesNotContain("Cannot delete last admin!", b.Html);
        }

        [Fact]
        public void SqlConsoleRunsAStatementOrShowsItsError()
        {
            var b = site.Admin;
            b.Get("DB/SqlConsole.aspx");
            // A table creation, a query and a drop each report the same success text;
            // sqlite_master shows whether the statement really ran.
            b.Submit("btnSQL", "txtSQL", "CREATE TABLE tblConsoleTest(x)");
            Assert.Contains("Successfully executed statement.", b.Html);
            Assert.Single(site.Sql("SELECT * FROM sqlite_master WHERE name = 'tblConsoleTest'"));
            b.Submit("btnSQL", "txtSQL", "SELECT MAX(x) FROM tblConsoleTest");
            Assert.Contains("Successfully executed statement.", b.Html);
            b.Submit("btnSQL", "txtSQL", "DROP TABLE tblConsoleTest");
            Assert.Empty(site.Sql("SELECT * FROM sqlite_master WHERE name = 'tblConsoleTest'"));
            b.Submit("btnSQL", "txtSQL", "SELEC nothing");
            // A failing statement is shown in an element of class Error, prefixed "Error: SQLite
            // error", with SQLite's own message.
            Assert.Contains("class=\"Error\">Error: SQLite error", b.Html);
            Assert.Contains("syntax error", b.Html);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpgradeFrom110AddsLyricsAndSettings(bool lyricsColumnMissing)
        {
            // Copy builds a separate site from site.Root and runs the lambda on it first; the
            // using block disposes it afterwards.
            using (var old = SiteFixture.Copy(site.Root, s =>
            {
                // The two theory cases give a database with the lyrics column and one without it,
                // and both must end up with exactly one.
                if (lyricsColumnMissing) s.Sql("ALTER TABLE tblTrack DROP COLUMN TrackLyric");
                // Drops the CacheLyrics setting and sets CurrentVersion back so the copy looks
                // like the older release.
                s.EditConfig(config => Regex.Replace(Regex.Replace(config, "<add key=\"CacheLyrics\"[^>]*>", ""), "(key=\"CurrentVersion\" value=)\"[^\"]*\"", "$1\"1.1.0\""));
            }))
            {
                Assert.Contains("Found version 1.1.0 of M.O.M<br/>Upgrade complete", old.Admin.Get("Upgrade.aspx"));
                Assert.Equal(1L, Scalar(old, "SELECT COUNT(*) FROM pragma_table_info('tblTrack') WHERE name = 'TrackLyric'"));
                Assert.Equal(1L, Scalar(old, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'idxTrackLyric'"));
                var config = File.ReadAllText(Path.Combine(old.Root, "Web.config"));
                Assert.Matches("key=\"CacheLyrics\" value=\"true\"", config);
                Assert.Matches("key=\"CurrentVersion\" value=\"1.1.1.0\"", config);
                // A second visit finds the version the first one wrote.
                Assert.Contains("Found version 1.1.1.0", old.Admin.Get("Upgrade.aspx"));
                Assert.True(SignedIn(old.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword)));
            }
        }

        [Fact]
        public void UpgradeFrom10MovesSettingsSharesAndPasswordsAndKeepsTheLastAdmin()
        {
            // Starts from the web source folder with its database file deleted; the SQL rebuilds
            // an older layout where tblSys holds one music path and tblUser keeps passwords in
            // plain columns, with one artist, album and track under that path.
            using (var old = SiteFixture.Copy(Path.Combine(SiteFixture.Repo, "001_Source", "web"), s => { File.Delete(Path.Combine(s.Root, "DB", "File", "CALRIBEX.db")); s.Sql(@"
                CREATE TABLE tblArtist(ArtistId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, ArtistName TEXT COLLATE NOCASE NOT NULL, ArtistGenre TEXT, ArtistDuration INTEGER DEFAULT 0);
                CREATE TABLE tblAlbum(AlbumId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, ArtistId INTEGER NOT NULL, AlbumName TEXT, AlbumReleaseYear INTEGER NOT NULL DEFAULT 1920, AlbumHasCover INTEGER NOT NULL DEFAULT 0, AlbumDuration INTEGER DEFAULT 0);
                CREATE TABLE tblTrack(TrackId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, ArtistId INTEGER NOT NULL, AlbumId INTEGER NOT NULL, TrackNumber INTEGER NOT NULL DEFAULT 0, TrackName TEXT, TrackArtist TEXT, TrackFile TEXT NOT NULL, TrackDuration INTEGER NOT NULL DEFAULT 0, TrackRating INTEGER NOT NULL DEFAULT 3, TrackPlayCount INTEGER NOT NULL DEFAULT 0, TrackDateAdded DATETIME DEFAULT CURRENT_TIMESTAMP);
                CREATE TABLE tblPlaylist(PlaylistId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, UserId INTEGER NOT NULL, PlaylistName TEXT, PlaylistShared INTEGER NOT NULL DEFAULT 0);
                CREATE TABLE tblPlaylistTrack(PlaylistId INTEGER NOT NULL, TrackId INTEGER NOT NULL);
                CREATE TABLE tblUser(UserId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, UserName TEXT COLLATE NOCASE NOT NULL, UserPassword TEXT NOT NULL, LastFmUser TEXT, LastFmPassword TEXT, LastFmTimeQuote INTEGER NOT NULL DEFAULT 50, LastFmEnabled INTEGER NOT NULL DEFAULT 0, IsAdmin INTEGER NOT NULL DEFAULT 0);
                CREATE TABLE tblSys(FilePath TEXT, LastSyncDate DATETIME);
                INSERT INTO tblSys VALUES('/srv/old music', '2008-05-01 10:00:00');
                INSERT INTO tblArtist(ArtistName) VALUES('Old Artist');
                INSERT INTO tblAlbum(ArtistId, AlbumName) VALUES(1, 'Old Album');
                INSERT INTO tblTrack(ArtistId, AlbumId, TrackName, TrackFile, TrackDuration) VALUES(1, 1, 'Old Song', '/srv/old music/1.mp3', 60);
                INSERT INTO tblUser(UserName, UserPassword, IsAdmin) VALUES('oldadmin', 'pw-admin', 1);
                INSERT INTO tblUser(UserName, UserPassword, LastFmUser, LastFmPassword) VALUES('bob', 'pw-bob', 'bobfm', 'fm-secret');");
                // The older config had empty appSettings and connectionStrings; this adds a
                // language key and a connection string to the rebuilt database file.
                s.EditConfig(config => config.Replace("<appSettings />", "<appSettings><add key=\"lang\" value=\"en-US\" /></appSettings>")
                    .Replace("<connectionStrings />", "<connectionStrings><add name=\"Default\" connectionString=\"data source=" + Path.Combine(s.Root, "DB", "File", "CALRIBEX.db") + "\" /></connectionStrings>"));
            }))
            {
                Assert.Contains("Found version 1.0 of M.O.M<br/>Upgrade complete", old.Admin.Get("Upgrade.aspx"));
                var config = File.ReadAllText(Path.Combine(old.Root, "Web.config"));
                foreach (var key in new[] { "RijndaelKey", "EnableShareSwitching", "SharedRemoveTrack", "OutputCacheTime", "CacheLyrics" })
                    Assert.Contains("key=\"" + key + "\"", config);
                Assert.Matches("key=\"CurrentVersion\" value=\"1.1.1.0\"", config);
                // The '|' concatenation checks three things at once: the only share is named
                // Default, takes its directory from tblSys, and the old track carries ShareId 1.
                Assert.Equal("Default|/srv/old music|1", Scalar(old, "SELECT ShareName || '|' || ShareDirectory || '|' || (SELECT ShareId FROM tblTrack) FROM tblShares"));
                Assert.Equal(0L, Scalar(old, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'tblSys'"));
                // Both password columns are emptied, yet the sign-ins below show each user's old
                // password still works and another user's does not.
                Assert.Equal(0L, Scalar(old, "SELECT COUNT(*) FROM tblUser WHERE UserPassword <> '' OR LastFmPassword <> ''"));
                Assert.True(SignedIn(old.SignIn("bob", "pw-bob")));
                Assert.False(SignedIn(old.SignIn("bob", "pw-admin")));
                var admin = old.SignIn("oldadmin", "pw-admin");
                Assert.True(SignedIn(admin));

                admin.Get("DB/Users.aspx");
                // The migrated admin is the only admin, so its delete is refused with a message
                // and the row stays.
                Click(admin, ">oldadmin<", "Delete");
                Assert.Contains("Cannot delete last admin!", admin.Html);
                Assert.Equal(1L, Scalar(old, "SELECT COUNT(*) FROM tblUser WHERE UserName = 'oldadmin'"));
            }
        }
    }
}
