using System.IO;
using System.Linq;
using Xunit;

namespace CALRIBEX.Tests
{
    [Collection("site")]
    public class SetupTests
    {
        readonly SiteFixture site;
        public SetupTests(SiteFixture site) { this.site = site; }

        [Fact]
        public void SetupMakesASignedInAdminWithASyncedShare()
        {
            Assert.Contains("Synchronize()", site.SetupSyncPage);
            var config = File.ReadAllText(Path.Combine(site.Root, "Web.config"));
            Assert.Contains("data source=", config);
            Assert.Contains("EnableShareSwitching", config);
            Assert.Contains("RijndaelKey", config);
            var share = site.Sql("SELECT ShareName, ShareDirectory FROM tblShares WHERE ShareParentId = 0").Single();
            Assert.Equal(site.Music, share["ShareDirectory"]);
            var tracks = site.Sql("SELECT TrackName, TrackDuration, ArtistName FROM tblTrack JOIN tblArtist USING (ArtistId) ORDER BY TrackName");
            Assert.Contains(tracks, t => (string)t["TrackName"] == "Come Together" && (string)t["ArtistName"] == "Beatles, The" && (long)t["TrackDuration"] == 20);
            var main = site.Admin.Get("Default.aspx");
            Assert.Contains("DB/Shares.aspx", main);
            Assert.Contains("Setup already completed!", site.Admin.Get("Setup.aspx"));
        }
    }
}
