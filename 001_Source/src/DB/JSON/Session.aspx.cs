/*
 * Stores query value v under key k, in session state when p is false or else in a cookie expiring
 * h hours from now. p must parse as a bool.
 */
using System;
using System.Web.Security;

namespace CALRIBEX.DB.JSON {
public class Session : System.Web.UI.Page {

	protected void Page_Load(object sender, EventArgs e) {
		string k = Request.QueryString["k"];
		string v = Request.QueryString["v"];
		bool p = bool.Parse( Request.QueryString["p"] );

		if( !p ) {
			this.Session[k] = v;
		} else {
			int h = int.Parse( Request.QueryString["h"] );
			Response.Cookies[k].Value = v;
			Response.Cookies[k].Expires = DateTime.Now.AddHours( h );
		} // if

		Response.ContentType = "text/plain";
		Response.Write( "{\"status\":\"OK\"}" );
	} // Page_Load

} // class Session

} // namespace CALRIBEX.DB.JSON
