/*
 * Checks what the shared site fixture built through Setup.aspx, then drives the running site over
 * HTTP and reads its SQLite database directly. Sign-in is tried with the right, a wrong and an
 * empty password. One test writes new tagged, retagged and untagged mp3 files into the music share
 * and runs the sync page twice. It checks that new files become tracks and that a changed title
 * replaces the old track row.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CALRIBEX.Tests
{
    /// <summary>
    /// All classes in the "site" collection get the same SiteFixture and run one after another, so
    /// files and rows one test adds stay visible to the others.
    /// </summary>
    [Collection("site")]
    public class SetupTests
    {
        readonly SiteFixture site;
        public SetupTests(SiteFixture site) { this.site = site; }

        [Fact]
        public void SetupMakesASignedInAdminWithASyncedShare()
        {
            // SetupSyncPage is the page the music step returned, captured before the fixture ran
            // the full sync.
            Assert.Contains("Synchronize()", site.SetupSyncPage);
            var config = File.ReadAllText(Path.Combine(site.Root, "Web.config"));
            Assert.Contains("data source=", config);
            Assert.Contains("EnableShareSwitching", config);
            Assert.Contains("RijndaelKey", config);
            // Only top-level shares have ShareParentId 0, and Single fails unless exactly one
            // exists.
            var share = site.Sql("SELECT ShareName, ShareDirectory FROM tblShares WHERE ShareParentId = 0").Single();
            Assert.Equal(site.Music, share["ShareDirectory"]);
            var tracks = site.Sql("SELECT TrackName, TrackDuration, ArtistName FROM tblTrack JOIN tblArtist USING (ArtistId) ORDER BY TrackName");
            // Durations follow the seconds passed to Mp3.Write (20 for this file), and the tag
            // artist "The Beatles" is stored with the article moved behind a comma.
            Assert.Contains(tracks, t => (string)t["TrackName"] == "Come Together" && (string)t["ArtistName"] == "Beatles, The" && (long)t["TrackDuration"] == 20);
            var main = site.Admin.Get("Default.aspx");
            Assert.Contains("DB/Shares.aspx", main);
            Assert.Contains("Setup already completed!", site.Admin.Get("Setup.aspx"));
            // the administrator step sent again from its page once setup is done makes no one
            var late = new Browser(site.BaseUrl) { Html = site.SetupUserPage, Url = new System.Uri(site.BaseUrl + "Setup.aspx") };
            Assert.Contains("Setup already completed!", late.Submit("btnUser", "txtUsername", "late", "txtPassword", "late"));
            Assert.Empty(site.Sql("SELECT UserId FROM tblUser WHERE UserName = 'late'"));
        }
    
        [Fact]
        public void SignInTakesOnlyTheRightPassword()
        {
            var good = site.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
            Assert.EndsWith("/Default.aspx", good.Url.AbsolutePath);
            Assert.DoesNotContain("Wrong user name or password", good.Html);

            Assert.Contains("Wrong user name or password", site.SignIn(SiteFixture.AdminName, "wrong").Html);
            var empty = site.SignIn(SiteFixture.AdminName, "");
            Assert.Contains("Wrong user name or password", empty.Html);
            // Get is called for its side effect: it resets Url to the final address after
            // redirects, which must be Auth.aspx for a browser whose sign-in failed.
            Assert.EndsWith("/Auth.aspx", empty.Get("Default.aspx") != null ? empty.Url.AbsolutePath : "");
        }

        [Fact]
        public void IncrementalSyncAddsNewFilesAndPicksUpChangedTags()
        {
            var file = Path.Combine(site.Music, "Sync Test", "Fresh", "01.mp3");
            Mp3.Write(file, "Sync Test Band", "Fresh", "First Light", "Pop", 1, 2001, 10);
            // an untitled file is named after the file without its extension; a file with only an album artist is filed under it
            Mp3.Write(Path.Combine(site.Music, "Sync Test", "Fresh", "Bonus_Cut.MP3"), "Sync Test Band", "Fresh", "", "Pop", 2, 2001, 10);
            var albumArtistOnly = Path.Combine(site.Music, "Sync Test", "Fresh", "03.mp3");
            Mp3.Write(albumArtistOnly, "Sync Test Band", "Fresh", "Dawn {Live}", "Pop", 3, 2001, 10);
            // Performers are cleared, so the only artist this file carries is the album artist.
            using (var tags = TagLib.File.Create(albumArtistOnly)) { tags.Tag.Performers = new string[0]; tags.Tag.AlbumArtists = new[] { "Sync Test Band" }; tags.Save(); }
            // files with no tags at all go under a nameless artist and album
            foreach (var name in new[] { "Untagged_1.mp3", "Untagged_2.mp3" })
            {
                var untagged = Path.Combine(site.Music, "Sync Test", "Untagged", name);
                Mp3.Write(untagged, "-", "-", "-", "Pop", 1, 2001, 10);
                // All tags are stripped after writing, so the only name the file has is its file
                // name.
                using (var tags = TagLib.File.Create(untagged)) { tags.RemoveTags(TagLib.TagTypes.AllTags); tags.Save(); }
            }
            // Without "?a=Full" the sync page runs the incremental pass, unlike the fixture's full
            // sync.
            Assert.Contains("Sync Finished", site.Admin.Get("DB/Sync.aspx"));
            Assert.Single(site.Sql("SELECT TrackId FROM tblTrack WHERE TrackName = 'First Light'"));
            // "Bonus_Cut.MP3" turns into "Bonus Cut": the upper-case extension is dropped and the
            // underscore becomes a space.
            Assert.Single(site.Sql("SELECT TrackId FROM tblTrack WHERE TrackName = 'Bonus Cut'"));
            // Both untagged files ("Untagged 1" and "Untagged 2") must map to an empty artist
            // name.
            Assert.Equal(new object[] { "", "" }, site.Sql("SELECT ArtistName FROM tblTrack JOIN tblArtist USING (ArtistId) WHERE TrackName LIKE 'Untagged %'").Select(r => r["ArtistName"]));
            Assert.Equal("Sync Test Band", site.Sql("SELECT ArtistName FROM tblTrack JOIN tblArtist USING (ArtistId) WHERE TrackName = 'Dawn {Live}'").Single()["ArtistName"]);

            // Waiting over a second means the retag below gives the file a modification time that
            // differs from the one at the first sync, even at whole-second resolution.
            Thread.Sleep(1100);
            using (var tags = TagLib.File.Create(file)) { tags.Tag.Title = "First Dawn"; tags.Save(); }
            site.Admin.Get("DB/Sync.aspx");
            // The retitled file must replace its old row rather than add a second one, and the new
            // row keeps the same file path.
            Assert.Empty(site.Sql("SELECT TrackId FROM tblTrack WHERE TrackName = 'First Light'"));
            var track = site.Sql("SELECT TrackFile FROM tblTrack WHERE TrackName = 'First Dawn'").Single();
            Assert.Equal(file, track["TrackFile"]);
        }
    }
}
