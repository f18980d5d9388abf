/*
 * Supplies the output-cache vary key for the custom value Browsing, so cached pages differ by the
 * t parameter, the theme and the list mode; any other custom value goes to the base class.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;
using System.Web.Security;


namespace CALRIBEX {
	public class Global : HttpApplication {

		public override string GetVaryByCustomString(HttpContext context, string custom) {
			if (custom == "Browsing") {
				string varyString = Request.QueryString["t"];

				// Requests carrying an id or g parameter get null instead of a key.
				if (context.Request.QueryString["id"] != null || context.Request.QueryString["g"] != null) {
					return null;
				}

				string themePreference = "green";
				// The theme comes from the third |-separated field of the forms ticket user data,
				// and the CALRIBEXTheme cookie overrides it; anonymous users always get green.
				if (User.Identity.IsAuthenticated) {
					string userData = ((FormsIdentity)User.Identity).Ticket.UserData;
					string[] arrUserdata = userData.Split('|');
					if (arrUserdata.Length > 2 && !String.IsNullOrEmpty(arrUserdata[2])) {
						themePreference = arrUserdata[2];
					}
					if (Request.Cookies["CALRIBEXTheme"] != null && !String.IsNullOrEmpty(Request.Cookies["CALRIBEXTheme"].Value)) {
						themePreference = Server.UrlDecode(Request.Cookies["CALRIBEXTheme"].Value);
					}

				}
				// Example: t=albums with the default theme and no ListMode cookie gives
				// albums_green_full.
				varyString = varyString + "_" + themePreference;
				if (context.Request.Cookies["ListMode"] != null) {
					varyString = varyString + "_" + context.Request.Cookies["ListMode"].Value;
				} else {
					varyString += "_full";
				}
				return varyString;
			}
			return base.GetVaryByCustomString(context, custom);
		}
	}
}
