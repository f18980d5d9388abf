using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CALRIBEX.Tests
{
    [Collection("site")]
    public class AdminTests
    {
        readonly SiteFixture site;
        public AdminTests(SiteFixture site) { this.site = site; }

        /// <summary>The grid row that shows text, and a click on its link (Edit, Update, Delete).</summary>
        static string Row(string html, string text) => Regex.Matches(html, "<tr.*?</tr>", RegexOptions.Singleline).Cast<Match>().First(m => m.Value.Contains(text)).Value;
        static string Click(Browser b, string text, string link, params string[] fields)
        {
            var m = Regex.Match(Row(b.Html, text), "__doPostBack\\(&#39;([^&]*)&#39;,&#39;([^&]*)&#39;\\)\">" + link + "<");
            return b.PostBack(m.Groups[1].Value, m.Groups[2].Value, fields);
        }
        static string[] Inputs(string row, string type) => Regex.Matches(row, "<input[^>]*>").Cast<Match>().Where(m => m.Value.Contains("type=\"" + type + "\"")).Select(m => Regex.Match(m.Value, "name=\"([^\"]*)\"").Groups[1].Value).ToArray();
        static bool SignedIn(Browser b) => !b.Url.AbsolutePath.EndsWith("Auth.aspx");

        [Fact]
        public void SharesAreAddedEditedAndDeletedAndDisabledTracksReenabled()
        {
            string root = Path.Combine(site.Work, "admin-shares"), child = Path.Combine(root, "Child");
            Mp3.Write(Path.Combine(child, "01.mp3"), "Admin Tester", "Share Album", "Share Song", "Rock", 1, 2001, 5);
            var b = site.Admin;
            b.Get("DB/Shares.aspx");
            b.Submit("Button1", "txtName", "AdminRoot", "txtPath", root + "/", "txtPriority", "7");
            int rootId = Convert.ToInt32(site.Sql("SELECT ShareId FROM tblShares WHERE ShareDirectory = '" + root + "' AND ShareParentId = 0 AND SharePriority = 7").Single()["ShareId"]);
            b.Get("DB/Sync.aspx");
            var track = site.Sql("SELECT TrackId, ShareId FROM tblTrack WHERE TrackName = 'Share Song'").Single();
            Assert.Equal(rootId, Convert.ToInt32(track["ShareId"]));

            b.Get("DB/Shares.aspx");
            b.Submit("Button1", "txtName", "AdminChild", "txtPath", child, "txtPriority", "3");
            var share = site.Sql("SELECT ShareId, ShareParentId FROM tblShares WHERE ShareDirectory = '" + child + "'").Single();
            Assert.Equal(rootId, Convert.ToInt32(share["ShareParentId"]));
            Assert.Equal(share["ShareId"], site.Sql("SELECT ShareId FROM tblTrack WHERE TrackName = 'Share Song'").Single()["ShareId"]);

            Click(b, child, "Edit");
            var edit = Row(b.Html, ">Update<");
            Assert.Contains(child, edit);
            var texts = Inputs(edit, "text");
            Click(b, ">Update<", "Update", texts[0], "AdminKid", texts[1], "4", Inputs(edit, "checkbox")[0], null);
            var saved = site.Sql("SELECT ShareName, SharePriority, ShareEnabled FROM tblShares WHERE ShareId = " + share["ShareId"]).Single();
            Assert.Equal(("AdminKid", 4L, 0L), ((string)saved["ShareName"], (long)saved["SharePriority"], (long)saved["ShareEnabled"]));
            Assert.Contains("AdminKid", b.Html);

            b.Get("DB/Update.aspx?a=trackdisable&id=" + track["TrackId"]);
            b.Get("DB/Shares.aspx");
            b.PostBack("blTracks");
            Assert.Contains("AdminKid", Row(b.Html, "Share Song"));
            Click(b, "Share Song", "Enable");
            Assert.Equal(0L, site.Sql("SELECT TrackDisabled FROM tblTrack WHERE TrackName = 'Share Song'").Single()["TrackDisabled"]);
            Assert.DoesNotContain("Share Song", b.Html);

            b.PostBack("lbShares");
            Click(b, child, "Delete");
            Assert.Equal(rootId, Convert.ToInt32(site.Sql("SELECT ShareId FROM tblTrack WHERE TrackName = 'Share Song'").Single()["ShareId"]));
            Click(b, root, "Delete");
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
            b.Submit("btnAdd", "txtUsername", "carol4", "txtPassword", "c-one");
            var carol = site.SignIn("carol4", "c-one");
            Assert.True(SignedIn(carol));
            foreach (var page in new[] { "DB/Shares.aspx", "DB/Users.aspx", "DB/SqlConsole.aspx", "DB/Sync.aspx" })
                Assert.Contains("Unauthorized!", carol.Get(page));

            Click(b, ">carol4<", "Edit");
            var edit = Row(b.Html, ">Update<");
            var texts = Inputs(edit, "text");
            Click(b, ">Update<", "Update", texts[0], "carol4b", texts[1], "", Inputs(edit, "checkbox")[0], "on");
            Assert.Equal(1L, site.Sql("SELECT IsAdmin FROM tblUser WHERE UserName = 'carol4b'").Single()["IsAdmin"]);
            Assert.True(SignedIn(site.SignIn("carol4b", "c-one")));

            Click(b, ">carol4b<", "Edit");
            edit = Row(b.Html, ">Update<");
            texts = Inputs(edit, "text");
            Click(b, ">Update<", "Update", texts[0], "carol4b", texts[1], "c-two");
            Assert.True(SignedIn(site.SignIn("carol4b", "c-two")));
            Assert.False(SignedIn(site.SignIn("carol4b", "c-one")));

            Click(b, ">carol4b<", "Delete");
            Assert.Empty(site.Sql("SELECT * FROM tblUser WHERE UserName = 'carol4b'"));
            Assert.DoesNotContain("Cannot delete last admin!", b.Html);
        }

        [Fact]
        public void SqlConsoleRunsAStatementOrShowsItsError()
        {
            var b = site.Admin;
            b.Get("DB/SqlConsole.aspx");
            b.Submit("btnSQL", "txtSQL", "CREATE TABLE tblConsoleTest(x)");
            Assert.Contains("Successfully executed statement.", b.Html);
            Assert.Single(site.Sql("SELECT * FROM sqlite_master WHERE name = 'tblConsoleTest'"));
            b.Submit("btnSQL", "txtSQL", "DROP TABLE tblConsoleTest");
            Assert.Empty(site.Sql("SELECT * FROM sqlite_master WHERE name = 'tblConsoleTest'"));
            b.Submit("btnSQL", "txtSQL", "SELEC nothing");
            Assert.Contains("class=\"Error\">Error: SQLite error", b.Html);
            Assert.Contains("syntax error", b.Html);
        }

        [Fact]
        public void UpgradeFrom110AddsLyricsAndSettings()
        {
            var settings = Regex.Match(File.ReadAllText(Path.Combine(site.Root, "Web.config")), "<appSettings>(.*)</appSettings>", RegexOptions.Singleline).Groups[1].Value;
            settings = Regex.Replace(settings, "<add key=\"CacheLyrics\"[^>]*>", "");
            settings = Regex.Replace(settings, "(key=\"CurrentVersion\" value=)\"[^\"]*\"", "$1\"1.1.0\"");
            using (var old = new OldSite(site, settings, "ALTER TABLE tblTrack DROP COLUMN TrackLyric"))
            {
                Assert.Contains("Found version 1.1.0 of M.O.M<br/>Upgrade complete", old.Browser.Get("Upgrade.aspx"));
                Assert.Equal(1L, old.Sql("SELECT COUNT(*) FROM pragma_table_info('tblTrack') WHERE name = 'TrackLyric'"));
                var config = File.ReadAllText(Path.Combine(old.Root, "Web.config"));
                Assert.Matches("key=\"CacheLyrics\" value=\"true\"", config);
                Assert.Matches("key=\"CurrentVersion\" value=\"1.1.1.0\"", config);
                Assert.Contains("Found version 1.1.1.0", old.Browser.Get("Upgrade.aspx"));
                Assert.True(SignedIn(old.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword)));
            }
        }

        [Fact]
        public void UpgradeFrom10MovesSettingsSharesAndPasswordsAndKeepsTheLastAdmin()
        {
            using (var old = new OldSite(site, "<add key=\"lang\" value=\"en-US\" />", @"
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
                INSERT INTO tblUser(UserName, UserPassword, LastFmUser, LastFmPassword) VALUES('bob', 'pw-bob', 'bobfm', 'fm-secret');"))
            {
                Assert.Contains("Found version 1.0 of M.O.M<br/>Upgrade complete", old.Browser.Get("Upgrade.aspx"));
                var config = File.ReadAllText(Path.Combine(old.Root, "Web.config"));
                foreach (var key in new[] { "RijndaelKey", "EnableShareSwitching", "SharedRemoveTrack", "OutputCacheTime", "CacheLyrics" })
                    Assert.Contains("key=\"" + key + "\"", config);
                Assert.Matches("key=\"CurrentVersion\" value=\"1.1.1.0\"", config);
                Assert.Equal("Default|/srv/old music|1", old.Sql("SELECT ShareName || '|' || ShareDirectory || '|' || (SELECT ShareId FROM tblTrack) FROM tblShares"));
                Assert.Equal(0L, old.Sql("SELECT COUNT(*) FROM sqlite_master WHERE name = 'tblSys'"));
                Assert.Equal(0L, old.Sql("SELECT COUNT(*) FROM tblUser WHERE UserPassword <> '' OR LastFmPassword <> ''"));
                Assert.True(SignedIn(old.SignIn("bob", "pw-bob")));
                Assert.False(SignedIn(old.SignIn("bob", "pw-admin")));
                var admin = old.SignIn("oldadmin", "pw-admin");
                Assert.True(SignedIn(admin));

                admin.Get("DB/Users.aspx");
                Click(admin, ">oldadmin<", "Delete");
                Assert.Contains("Cannot delete last admin!", admin.Html);
                Assert.Equal(1L, old.Sql("SELECT COUNT(*) FROM tblUser WHERE UserName = 'oldadmin'"));
            }
        }

        /// <summary>A second site, as an older version left it: a fresh copy of the web root with the given appSettings and a database made by sql (on a copy of the main site's database when sql changes it).</summary>
        sealed class OldSite : IDisposable
        {
            public readonly string Root, Run, Db;
            public readonly Browser Browser;
            readonly string url;

            public OldSite(SiteFixture site, string settings, string sql)
            {
                var work = Path.Combine(site.Work, "old-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Root = Path.Combine(work, "web");
                Run = Path.Combine(work, "run");
                Copy(Path.Combine(SiteFixture.Repo, "001_Source", "web"), Root);
                Db = Path.Combine(Root, "DB", "File", "CALRIBEX.db");
                File.Delete(Db);
                if (sql.StartsWith("ALTER")) File.Copy(Path.Combine(site.Root, "DB", "File", "CALRIBEX.db"), Db);
                Sql(sql);
                var config = Path.Combine(Root, "Web.config");
                File.WriteAllText(config, File.ReadAllText(config).Replace("<appSettings />", "<appSettings>" + settings + "</appSettings>")
                    .Replace("<connectionStrings />", "<connectionStrings><add name=\"Default\" connectionString=\"data source=" + Db + "\" /></connectionStrings>"));
                int port = SiteFixture.FreePort();
                url = "http://127.0.0.1:" + port + "/";
                var start = new ProcessStartInfo("bash", new[] { Path.Combine(SiteFixture.Repo, "001_Source", "start.sh"), Root, port.ToString(), Run }) { RedirectStandardOutput = true };
                using (var p = Process.Start(start)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
                Browser = new Browser(url);
                for (var deadline = DateTime.Now.AddSeconds(120); ; System.Threading.Thread.Sleep(500))
                {
                    try { if (Browser.Get("Auth.aspx").Contains("txtUser")) break; } catch (System.Net.Http.HttpRequestException) { }
                    if (DateTime.Now > deadline) throw new Exception("old site did not start: " + File.ReadAllText(Path.Combine(Run, "mono.log")));
                }
            }

            public Browser SignIn(string user, string password)
            {
                var b = new Browser(url);
                b.Get("Auth.aspx");
                b.Submit("btnSubmit", "txtUser", user, "txtPwd", password);
                return b;
            }

            public object Sql(string sql)
            {
                using (var c = new SqliteConnection("Data Source=" + Db + ";Pooling=False"))
                {
                    c.Open();
                    var cmd = c.CreateCommand();
                    cmd.CommandText = sql;
                    return cmd.ExecuteScalar();
                }
            }

            static void Copy(string from, string to)
            {
                Directory.CreateDirectory(to);
                foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
                foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
            }

            public void Dispose()
            {
                foreach (var pid in new[] { "mono.pid", "nginx.pid" })
                    try { Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Run, pid)).Trim())).Kill(true); } catch { }
            }
        }
    }
}
