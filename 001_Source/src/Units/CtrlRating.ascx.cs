/*
 * Holds a track id and its rating as plain properties for the control's markup; its load handler
 * does nothing.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CALRIBEX.DB.Access;

namespace CALRIBEX.Units {
	public class CtrlRating : BaseUserControl {
		private int m_TrackId;
		private int m_Rating;

		public int TrackId {
			get { return m_TrackId; }
			set { m_TrackId = value; }
		}

		public int Rating {
			get { return m_Rating; }
			set { m_Rating = value; }
		}
		protected void Page_Load(object sender, EventArgs e) {

		}
	}
}
