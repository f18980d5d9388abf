/*
 * Runs a one-time setup wizard that writes site configuration, creates the SQLite database and
 * schema, and makes the first administrator. The first GET writes the encryption key and IV,
 * version and connection string to web.config, creates the database, and fills the language list.
 * Postbacks then step through placeholders in order: language, administrator, advanced settings,
 * music share, then synchronisation. RunSetup reports setup as needed only while the Default
 * connection string does not point at an existing file. Once that file exists, Page_Load admits
 * only postbacks, and only while no user exists or the ticket carries the admin flag.
 */
namespace CALRIBEX
{
    using System;
    using System.Configuration;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Security.Cryptography;
    using System.Reflection;
    using CALRIBEX.Abstraction;
    using CALRIBEX.DB.Access;
    using Mono.Data.Sqlite;
    using System.IO;
    using CALRIBEX.DB;
    using System.Xml;
    using System.Web.Configuration;

    public class Setup : Page
    {
        protected HtmlForm form1;
        protected PlaceHolder plhLang;
        protected DropDownList ddlLang;
        protected Button btnLang;
        protected PlaceHolder plhUser;
        protected TextBox txtUsername;
        protected TextBox txtPassword;
        protected Button btnUser;
        protected PlaceHolder plhAdv;
        protected CheckBox cbShareSwitching;
        protected CheckBox cbFileCheck;
        protected CheckBox cbCacheLyrics;
        protected CheckBox cbOutputCache;
        protected TextBox txtOutputCache;
        protected DropDownList ddlShared;
        protected TextBox txtShared;
        protected Button btnAdv;
        protected PlaceHolder plhMp3;
        protected TextBox txtShareName;
        protected TextBox txtPath;
        protected Button btnMusic;
        protected PlaceHolder plhSync;

        protected void Page_Load(object sender, EventArgs e)
        {
            // after the first view, setup's postbacks go on until it has made the administrator, and then only for that administrator
            bool setupAdmin = User.Identity.IsAuthenticated && ((FormsIdentity)User.Identity).Ticket.UserData.Split('|')[1] == "true";
            // Trace: a fresh install passes on RunSetup; a plain GET afterwards is refused; the
            // language postback passes because no users exist; after UserSave the admin ticket
            // from Authenticate keeps later postbacks open, while other users are refused.
            // Response.End stops the request here.
            if (!RunSetup() && (!IsPostBack || (MOMDB.GetUsers().Count > 0 && !setupAdmin)))
            {
                Response.Write("Setup already completed!");
                Response.End();
            }

            if (!IsPostBack && RunSetup())
            {
                // The database path is resolved relative to this page, and the same path goes into
                // the connection string that RunSetup checks.
                string DBFilePath = Server.MapPath("DB/File/CALRIBEX.db");

                //
                // Create rijndael key and save in web.config
                //
                Rijndael _aesAlgorithm = Rijndael.Create();
                _aesAlgorithm.GenerateKey();
                _aesAlgorithm.GenerateIV();
                System.Configuration.Configuration config = WebConfigurationManager.OpenWebConfiguration("~/");
                // Key and IV are stored as Base64 text under RijndaelKey and RijndaelIV.
                config.AppSettings.Settings.Add("RijndaelKey", System.Convert.ToBase64String(_aesAlgorithm.Key));
                config.AppSettings.Settings.Add("RijndaelIV", System.Convert.ToBase64String(_aesAlgorithm.IV));

                //
                // Add revision number and save in web.config
                //
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                config.AppSettings.Settings.Add("CurrentVersion", version);

                //
                // Create connectionstring and save in web.config
                //
                config.ConnectionStrings.ConnectionStrings.Remove("Default");
                // RunSetup splits this on '=' and takes the second part, so the path must not
                // contain '='.
                config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("Default", "data source=" + DBFilePath));

                try
                {
                    // The config is saved before the database file is created, so a failed save
                    // leaves no file and RunSetup still asks for setup on the next visit.
                    config.Save(ConfigurationSaveMode.Modified, false);
                    MonoConfig.Reload();
                }
                catch
                {
                    Response.Write("Unable to write to web.config. Please make sure the local IISWPG account (win 2003) or ASPNET account (other) has writing access to it.");
                    Response.End();
                }

                config = null;

                //
                // Create psysical SQLite db file
                //
                try
                {
                    // If creation fails, the connection string is saved but no file exists, so
                    // RunSetup still returns true and setup can be retried.
                    SqliteConnection.CreateFile(DBFilePath);
                }
                catch
                {
                    Response.Write("Unable to create database. Please make sure the local IISWPG account (win 2003) or ASPNET account (other) has writing access to " + DBFilePath.Replace("CALRIBEX.db", ""));
                    Response.End();
                }

                //
                // Create dataschema and static data in new DB
                //
                CALRIBEX.DB.MOMDB.CreateDB();

                // Each XML file whose root is lang adds one list item, using its name attribute as
                // text and its key attribute as value; a missing attribute throws
                // NullReferenceException.
                DirectoryInfo di = new DirectoryInfo(Server.MapPath("./XML"));
                FileInfo[] files = di.GetFiles("*.xml");

                for (int i = 0; i < files.Length; i++)
                {
                    XmlDocument d = new XmlDocument();
                    d.Load(files[i].FullName);
                    XmlNode n = d.SelectSingleNode("/lang");

                    if (n != null)
                    {
                        string key = n.Attributes["key"].Value;
                        string name = n.Attributes["name"].Value;

                        // Items are added only on the first GET, and view state keeps them for the
                        // language postback.
                        ddlLang.Items.Add(new ListItem(name, key));
                    }
                }
            }
        }

        protected void LangSet_Click(object sender, System.EventArgs e)
        {
            System.Configuration.Configuration config = WebConfigurationManager.OpenWebConfiguration("~/");
            // Removing before adding replaces any earlier choice instead of adding a second entry.
            config.AppSettings.Settings.Remove("lang");
            config.AppSettings.Settings.Add("lang", this.ddlLang.SelectedValue);
            config.Save();
            MonoConfig.Reload();
            config = null;

            this.plhLang.Visible = false;
            this.plhUser.Visible = true;
        }

        protected void UserSave_Click(object sender, System.EventArgs e)
        {
            //
            // Create user
            //
            User u = new User(0, this.txtUsername.Text, this.txtPassword.Text, true);
            // The new user's id is reused for the bookmark row and the ticket below.
            int userId = MOMDB.SaveUser(u);


            //
            // Create first bookmark
            //
            using (SqliteServer sqs = new SqliteServer("Default", true))
            {
                sqs.Execute("INSERT INTO tblBookmark(UserId, BookmarkName, BookmarkUrl, BookmarkCategory) VALUES({0}, '{1}', '{2}', {3})", userId, "M.O.M", "http://www.musicplayer.example", 1);
            }

            //
            // Authenticate
            //
            Authenticate(userId, this.txtUsername.Text);

            this.plhUser.Visible = false;
            this.plhAdv.Visible = true;
        }

        protected void Advanced_Click(object sender, System.EventArgs e)
        {
            System.Configuration.Configuration config = WebConfigurationManager.OpenWebConfiguration("~/");
            // Flags are written as lower-case "true"/"false", which BasePage reads with
            // bool.Parse; the text boxes are stored as typed.
            config.AppSettings.Settings.Add("EnableShareSwitching", this.cbShareSwitching.Checked.ToString().ToLower());
            config.AppSettings.Settings.Add("SynchCheckFiles", this.cbFileCheck.Checked.ToString().ToLower());
            config.AppSettings.Settings.Add("SharedRemoveTrack", this.ddlShared.SelectedValue);
            config.AppSettings.Settings.Add("SharedRemoveTrackTime", this.txtShared.Text);
            config.AppSettings.Settings.Add("OutputCache", this.cbOutputCache.Checked.ToString().ToLower());
            config.AppSettings.Settings.Add("OutputCacheTime", this.txtOutputCache.Text);
            config.AppSettings.Settings.Add("CacheLyrics", this.cbCacheLyrics.Checked.ToString().ToLower());
            config.Save(ConfigurationSaveMode.Modified, false);
            MonoConfig.Reload();

            plhAdv.Visible = false;
            plhMp3.Visible = true;
        }

        protected void Synch_Click(object sender, System.EventArgs e)
        {
            // The share is saved as enabled with the entered name and path, TagLib metadata type
            // and DateTime.MinValue.
            MOMDB.SaveShare(new Share(0, 0, this.txtShareName.Text, this.txtPath.Text, (int)CALRIBEX.DB.Crawler.MetaType.TagLib, DateTime.MinValue, true));

            plhMp3.Visible = false;
            plhSync.Visible = true;
            // The startup script calls the client-side Synchronize function once the sync step has
            // rendered.
            ClientScript.RegisterStartupScript(this.GetType(), "Sync", "Synchronize()", true);
        }

        private void Authenticate(int userId, string userName)
        {
            // The 180-minute ticket carries "id|true|green||": user id, admin flag, theme and two
            // empty fields, with no mobile field, in the layout BasePage parses.
            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(1, userName, DateTime.Now, DateTime.Now.AddMinutes(180), false, userId.ToString() + "|true|green||", FormsAuthentication.FormsCookiePath);

            // Encrypt the ticket.
            string encTicket = FormsAuthentication.Encrypt(ticket);

            // Create the cookie.
            HttpCookie cookie = new HttpCookie(FormsAuthentication.FormsCookieName, encTicket);
            // The cookie has no expiry set, so the browser keeps it only for the session.
            Response.Cookies.Add(cookie);
            return;
        }

        private bool RunSetup()
        {
            bool runSetup = true;

            if (ConfigurationManager.ConnectionStrings.Count > 0)
            {
                foreach (ConnectionStringSettings connectionString in ConfigurationManager.ConnectionStrings)
                {
                    if (connectionString.Name == "Default")
                    {
                        string connString = connectionString.ConnectionString;
                        string[] filename = connString.Split('=');

                        // For "data source=C:\site\DB\File\CALRIBEX.db" the split yields the path
                        // as the second element; a Default string without '=' throws
                        // IndexOutOfRangeException.
                        if (File.Exists(filename[1]))
                        {
                            runSetup = false;
                        }
                    }
                }
            }

            return runSetup;
        }
    }
}
