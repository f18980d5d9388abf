namespace CALRIBEX.Templates
{
    public partial class artist_block_full
    {
        protected global::System.Web.UI.WebControls.Repeater rptArtistAlbum;
    }
}
