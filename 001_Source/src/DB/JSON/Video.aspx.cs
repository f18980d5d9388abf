/*
 * Relays a YouTube music feed search for q, URL-encoded, and writes the returned JSON text
 * unchanged as text/plain.
 */
using System;
using System.Web;
using System.Net;

namespace CALRIBEX.DB.JSON {
public class Video : System.Web.UI.Page {

	protected void Page_Load(object sender, EventArgs e) {
		string o = Request.QueryString["a"];
		string s = Request.QueryString["s"];
		string q = Request.QueryString["q"];

		using( WebClient wc = new WebClient() ) {
			string data = wc.DownloadString( "http://gdata.youtube.com/feeds/videos/-/music/?format=5&alt=json&max-results=20&vq=" + Server.UrlEncode(q) );
			Response.ContentType = "text/plain";
			Response.Write( data );
		}
	}

	/// <summary>
	/// Counts seconds since 1970 from the current UTC time by summing the span's days, hours,
	/// minutes and seconds, so milliseconds are dropped.
	/// </summary>
	public long GetEpochTime() {
		DateTime t1970 = System.Convert.ToDateTime( "1/1/1970 00:00:00" );
		DateTime nowDate = System.DateTime.Now.ToUniversalTime();
		TimeSpan span = nowDate.Subtract(t1970);
		long nowEpoch = ((span.Days * 24 + span.Hours) * 60 + span.Minutes) * 60 + span.Seconds;
		return nowEpoch;
	}

} // class Video

} // namespace CALRIBEX.DB.JSON
