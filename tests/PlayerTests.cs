/*
 * Checks that the main page embeds the Silverlight player package and names the script callback it
 * loads with, that the site script calls the play-count and scrobble pages, and that an album's
 * load page calls back into its parent frame.
 */
using Xunit;

namespace CALRIBEX.Tests
{
    [Collection("site")]
    public class PlayerTests
    {
        readonly SiteFixture site;
        public PlayerTests(SiteFixture site) { this.site = site; }

        [Fact]
        public void MainPageEmbedsThePlayerAndTheScriptThatDrivesIt()
        {
            var main = site.Admin.Get("Default.aspx");
            Assert.Contains("type=\"application/x-silverlight-2\"", main);
            Assert.Contains("ClientBin/CALRIBEX.Player.xap", main);
            Assert.Contains("CALRIBEX.PlayerLoaded", main);
            var script = site.Admin.Get("Scripts/CALRIBEX.js");
            Assert.Contains("DB/Update.aspx?a=trackplayed", script);
            Assert.Contains("DB/JSON/Scrobble.aspx?mode=submit", script);
            var album = site.Sql("SELECT AlbumId FROM tblAlbum WHERE AlbumName = 'Abbey Road'")[0]["AlbumId"];
            Assert.Contains("parent.CALRIBEX.PlayChecked(document)", site.Admin.Get("Load.aspx?id=" + album));
        }
    }
}
