/*
 * Admin page with two placeholders, shares and disabled tracks, switched by Nav_Click and both
 * filled by the overridden DataBind. Share adds, edits and deletes go through MOMDB and set
 * _UpdateCache so that DataBind republishes the enabled share ids. Edits and deletes also evict
 * the cached Browse page. Track_Command re-enables a disabled track.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data;
using CALRIBEX.DB.Access;
using System.Web.Caching;
using Mono.Data.Sqlite;
using System.Configuration;
using CALRIBEX.Templates;
using CALRIBEX.Abstraction;
using CALRIBEX.DB;

namespace CALRIBEX.DB {
public class Shares : BasePage {

	protected HtmlForm form1;
	protected LinkButton lbShares;
	protected LinkButton blTracks;
	protected PlaceHolder plhShares;
	protected GridView gvShare;
	protected TextBox txtName;
	protected TextBox txtPath;
	protected TextBox txtPriority;
	protected CheckBox cbEnabled;
	protected Button Button1;
	protected PlaceHolder plhTracks;
	protected GridView gvTrack;

	/// <summary>
	/// Reset in Page_Load, set only by share changes and read by DataBind during the same request.
	/// </summary>
	private bool _UpdateCache;

	protected void Page_Load(object sender, EventArgs e) {
		_UpdateCache = false;

		// Non-admins get a heading, and Response.End stops the page before any binding.
		if( !IsAdmin ) {
			Response.Write( "<h1>Unauthorized!</h1>" );
			Response.End();
		} // if

		if( !IsPostBack ) {
			DataBind();
		} // if
	} // Page_Load

	protected void Share_Edit( object sender, GridViewEditEventArgs e ) {
		gvShare.EditIndex = e.NewEditIndex;
		DataBind();
	} // Share_Edit

	protected void Share_Cancel( object sender, GridViewCancelEditEventArgs e ) {
		gvShare.EditIndex = -1;
		DataBind();
	} // Share_Cancel

	protected void Share_Delete( object sender, GridViewDeleteEventArgs e ) {

		int Id = Convert.ToInt32( gvShare.DataKeys[e.RowIndex].Values["Id"] );
		int ParentId = Convert.ToInt32( gvShare.DataKeys[e.RowIndex].Values["ParentId"] );

		MOMDB.DeleteShare( Id, ParentId );
		_UpdateCache = true;
		// Evicting the cached Browse page lets its artist and album lists reflect the change.
		HttpResponse.RemoveOutputCacheItem( "/Browse.aspx" );
		DataBind();
	} // Share_Delete

	protected void Share_Update( object sender, GridViewUpdateEventArgs e ) {

		int Id = Convert.ToInt32( gvShare.DataKeys[e.RowIndex].Values["Id"] );
		int ParentId = Convert.ToInt32( gvShare.DataKeys[e.RowIndex].Values["ParentId"] );

		// Depends on the edit row's cell layout: cell 0 holds the enabled box, cell 1 the name and
		// cell 3 the priority. A non-numeric priority makes int.Parse throw.
		bool Enabled = ( (CheckBox)gvShare.Rows[e.RowIndex].Cells[0].Controls[0] ).Checked;
		string Name = ( (TextBox)gvShare.Rows[e.RowIndex].Cells[1].Controls[0] ).Text;
		int Priority = int.Parse( ( (TextBox)gvShare.Rows[e.RowIndex].Cells[3].Controls[0] ).Text );

		MOMDB.SaveShare( new CALRIBEX.Abstraction.Share( Id, ParentId, Name, "", Priority, DateTime.MinValue, Enabled ) );
		gvShare.EditIndex = -1;
		_UpdateCache = true;
		HttpResponse.RemoveOutputCacheItem( "/Browse.aspx" );
		DataBind();
	} // Share_Update

	protected void Track_Command( object sender, GridViewCommandEventArgs e ) {

		// CommandArgument is the row index, and that row's TrackId key picks the track whose
		// disabled flag is cleared.
		int Id = Convert.ToInt32( gvTrack.DataKeys[Convert.ToInt32( e.CommandArgument )].Values["TrackId"] );

		using( SqliteServer db = new SqliteServer( "Default", true ) ) {
			db.Execute( "UPDATE tblTrack SET TrackDisabled = 0 WHERE TrackId = {0}", Id );
		} // using

		DataBind();

	} // Track_Command

	protected void Nav_Click( object sender, EventArgs e ) {
		switch( ((LinkButton)sender).CommandArgument ) {
			case "Shares":
				plhShares.Visible = true;
				plhTracks.Visible = false;
				break;

			case "Tracks":
				plhTracks.Visible = true;
				plhShares.Visible = false;
				break;
		} // switch

		DataBind();

	} // Nav_Click

	protected void AddShare_Click( object sender, EventArgs e ) {
		// The path is trimmed and loses trailing directory separators before it is saved.
		CALRIBEX.Abstraction.Share x = new CALRIBEX.Abstraction.Share( 0, 0, txtName.Text, txtPath.Text.Trim().TrimEnd( Path.DirectorySeparatorChar ), int.Parse( txtPriority.Text ), DateTime.MinValue, cbEnabled.Checked );

		MOMDB.SaveShare( x );
		_UpdateCache = true;

		DataBind();
	} // AddShare_Click

	public override void DataBind() {
		if( plhShares.Visible ) {
			List<CALRIBEX.Abstraction.Share> l = MOMDB.GetShares();

			// EnableShareSwitching must be present and a bool, because it is parsed on every
			// shares bind. After a change, the enabled ids are cached under "Shares" as a comma
			// list such as "1,3,4", or as an empty string if none are enabled.
			if( bool.Parse( ConfigurationManager.AppSettings["EnableShareSwitching"] ) && _UpdateCache ) {
				string cachestring = "";
				foreach( CALRIBEX.Abstraction.Share x in l ) {
					if( x.Enabled ) {
						cachestring += x.Id + ",";
					} // if
				} // foreach
				cachestring = cachestring.TrimEnd( ',' );
				HttpRuntime.Cache.Insert( "Shares", cachestring );
			} // if

			gvShare.DataSource = l;
			gvShare.DataBind();
		} else {
			DataSet ds = null;

			using( SqliteServer db = new SqliteServer( "Default", true ) ) {
				// Lists the disabled tracks with their share names; these are the rows
				// Track_Command can re-enable.
				ds = db.GetDataSet( "SELECT tblTrack.TrackId, tblTrack.TrackName, tblShares.ShareName FROM tblTrack INNER JOIN tblShares ON tblTrack.ShareId = tblShares.ShareId WHERE tblTrack.TrackDisabled = 1" );
			} // using

			gvTrack.DataSource = ds.Tables[0];
			gvTrack.DataBind();
		} // if
	} // DataBind

} // class Shares

} // namespace CALRIBEX.DB
