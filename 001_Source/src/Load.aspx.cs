/*
 * Shows the tracks of one album in a repeater and pre-checks the tracks rated above 2.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;



namespace CALRIBEX {
	public class Load : CALRIBEX.BasePage {
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.WebControls.Repeater rptTrack;

		protected CALRIBEX.Abstraction.Artist CurrentArtist;

		protected void Page_Load(object sender, System.EventArgs e) {
			// A missing id converts to 0 rather than throwing.
			int id = Convert.ToInt32(Request.QueryString["id"]);
			CurrentArtist = CALRIBEX.DB.MOMDB.GetAlbum(EnabledShares, id);
			// Only the first album of the returned artist is bound.
			rptTrack.DataSource = CurrentArtist.Albums[0].Tracks;
			DataBind();
		}

		protected void Track_Created(object sender, RepeaterItemEventArgs e) {
			CALRIBEX.Abstraction.Track track = (CALRIBEX.Abstraction.Track)e.Item.DataItem;
			HtmlInputCheckBox cbSelect = (HtmlInputCheckBox)e.Item.FindControl("cbSelect");
			// Ratings of 3 and up start selected; lower ratings leave the checkbox as the template
			// set it.
			if (track.Rating > 2) {
				cbSelect.Checked = true;
			}
		}
	}
}
