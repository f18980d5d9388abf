/*
 * Handles the login form. On postback it checks the entered credentials; on success it issues an
 * encrypted forms-authentication cookie and redirects, and on failure it shows the rejection
 * placeholder. The persist checkbox is offered only when the AllowPersistAuth setting reads true.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using CALRIBEX.DB;

namespace CALRIBEX
{
    public partial class Auth : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // A missing setting hides the option, and a value that is not a boolean string makes
            // Convert.ToBoolean throw.
            if ((ConfigurationManager.AppSettings["AllowPersistAuth"] == null) || (!Convert.ToBoolean(ConfigurationManager.AppSettings["AllowPersistAuth"])))
            {
                plhPersist.Visible = false;
            }

            if (IsPostBack)
            {
                int pass = 0;
                bool admin = false;
                string skin = "green";
                string lastfmusername = "";
                string lastfmpassword = "";

                // Cleared first so the failure message reflects only the current attempt.
                plhNo.Visible = false;

                if (MOMDB.Authenticate(txtUser.Text, txtPwd.Text, out pass, out admin, out skin, out lastfmusername, out lastfmpassword))
                {
                    // Ticket user data packs five pipe-separated fields: pass, the admin flag in
                    // lower case, skin, the lastfm username and the lastfm password. Pipes in the
                    // password become "?*?" so they cannot add fields. A persisted ticket lasts
                    // one year, otherwise 180 minutes.
                    int version = 1;
                    string username = txtUser.Text;
                    DateTime now = DateTime.Now;
                    
                    // Create a ticket with request user information
                    FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(version,
                                                                                     username,
                                                                                     now,
                                                                                     cbPersist.Checked ?  now.AddYears(1) : now.AddMinutes(180),
                                                                                     cbPersist.Checked,
                                                                                     pass + "|" + admin.ToString().ToLower() + "|" + skin + "|" + lastfmusername + "|" + lastfmpassword.Replace("|", "?*?"),
                                                                                     FormsAuthentication.FormsCookiePath);

                    // Encrypt the ticket to string.
                    string encryptTicket = FormsAuthentication.Encrypt(ticket);

                    // Build the CookieNew
                    HttpCookie cookieNew = new HttpCookie(FormsAuthentication.FormsCookieName, encryptTicket);

                    // Without Expires the cookie ends with the browser session; a persisted login
                    // keeps the cookie seven days even though its ticket runs a year.
                    if (cbPersist.Checked)
                        cookieNew.Expires = DateTime.Now.AddDays(7);

                    Response.Cookies.Add(cookieNew);

                    // GetRedirectUrl returns the requested return URL or the configured default
                    // page.
                    Response.Redirect(FormsAuthentication.GetRedirectUrl(txtUser.Text, false));
                }
                else
                {
                    plhNo.Visible = true;
                }
            }
        }
    }
}
