/*
 * Pulls per-user settings out of the forms-authentication ticket and site settings out of
 * appSettings, and looks up translated text in an XML language file. OnInit fills the private
 * fields that the read-only properties expose, so those properties return their defaults until it
 * has run. The enabled share ids and the parsed language table live in the application-wide
 * HttpRuntime cache, so every request and user shares them. MasterPageFile picks a mobile master
 * page when the ticket marks the user as mobile.
 */
namespace CALRIBEX
{
    using System;
    using System.Xml;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Web.Caching;

    using CALRIBEX.DB.Access;
    using System.Security.Cryptography;
    using CALRIBEX.DB;
    using CALRIBEX.Abstraction;

    public class BasePage : Page
    {
        /// <summary>
        /// Fallback theme, replaced in OnInit by a non-empty theme field from the ticket.
        /// </summary>
        private string m_Theme = "green";
        private int m_UserId;
        private bool m_IsAdmin;
        /// <summary>
        /// Default language, overridden by the Lang app setting; it also names the XML file that
        /// GetLang loads from ~/XML.
        /// </summary>
        private string m_Lang = "sv-SE";
        private string m_LastFmUser = "";
        private string m_LastFmPassword = "";
        /// <summary>
        /// Comma-separated ids of enabled shares, or null when share switching is off.
        /// </summary>
        private string m_EnabledShares;
        private bool m_IsMobile;

        public int UserId
        {
            get { return this.m_UserId; }
        }

        public bool IsAdmin
        {
            get { return this.m_IsAdmin; }
        }


        public string Lang
        {
            get { return this.m_Lang; }
        }

        public string LastFmUser
        {
            get { return this.m_LastFmUser; }
        }

        public string LastFmPassword
        {
            get { return this.m_LastFmPassword; }
        }

        public string EnabledShares
        {
            get { return this.m_EnabledShares; }
        }

        public bool IsMobile
        {
            get { return this.m_IsMobile; }
        }

        public string CALRIBEXTheme
        {
            get
            {
                // A non-empty theme cookie takes precedence over the theme from the ticket and is
                // URL-decoded first.
                if (Request.Cookies["CALRIBEXTheme"] != null && !String.IsNullOrEmpty(Request.Cookies["CALRIBEXTheme"].Value))
                {
                    return Server.UrlDecode(Request.Cookies["CALRIBEXTheme"].Value);
                }

                return this.m_Theme;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            if (User.Identity.IsAuthenticated)
            {
                // User data is pipe-separated as id|admin|theme|lastFmUser|lastFmPassword with an
                // optional sixth mobile field; Setup writes "5|true|green||", which splits into
                // five fields, so the empty theme-independent fields keep their defaults and
                // mobile stays false.
                string userData = ((FormsIdentity)User.Identity).Ticket.UserData;
                string[] md = userData.Split('|');

                // int.Parse and bool.Parse throw on malformed ticket data, and fewer than five
                // fields throws IndexOutOfRangeException.
                this.m_UserId = int.Parse(md[0]);
                this.m_IsAdmin = bool.Parse(md[1]);
                if (!String.IsNullOrEmpty(md[2])) this.m_Theme = md[2];
                if (!String.IsNullOrEmpty(md[3])) this.m_LastFmUser = md[3];
                // A literal pipe inside the password would split the data, so it is carried as
                // "?*?" and restored here.
                if (!String.IsNullOrEmpty(md[4])) this.m_LastFmPassword = md[4].Replace("?*?", "|");

                if (md.Length >= 6 && !String.IsNullOrEmpty(md[5])) this.m_IsMobile = int.Parse(md[5]) == 1;
            }

            if (ConfigurationManager.AppSettings["Lang"] != null)
            {
                m_Lang = ConfigurationManager.AppSettings["Lang"];
            }

            // bool.Parse throws if EnableShareSwitching is missing or not true/false.
            if (bool.Parse(ConfigurationManager.AppSettings["EnableShareSwitching"]))
            {

                // Get enabled shared
                if (HttpRuntime.Cache["Shares"] != null)
                {
                    m_EnabledShares = (string)HttpRuntime.Cache["Shares"];
                }
                else
                {
                    List<Share> shares = CALRIBEX.DB.MOMDB.GetShares();
                    foreach (Share s in shares)
                    {
                        if (s.Enabled)
                        {
                            // For shares 1 and 3 enabled and 2 disabled this builds "1,3,", which
                            // the trim below turns into "1,3".
                            this.m_EnabledShares += s.Id + ",";
                        }
                    }
                    // The ?? covers the case of no enabled shares, so an empty string is cached
                    // and later requests skip the database.
                    m_EnabledShares = (m_EnabledShares ?? String.Empty).TrimEnd(',');
                    HttpRuntime.Cache.Insert("Shares", m_EnabledShares);
                }
            }

            base.OnInit(e);
        }

        public override string MasterPageFile
        {
            get
            {
                // Every "Default" in the path becomes "Mobile", e.g. "~/Default.master" to
                // "~/Mobile.master"; repeated reads find nothing more to replace.
                if (!String.IsNullOrEmpty(base.MasterPageFile) && m_IsMobile)
                {
                    base.MasterPageFile = base.MasterPageFile.Replace("Default", "Mobile");
                }

                return base.MasterPageFile;
            }
            set{ base.MasterPageFile = value; }
        }

        public string Translate(string key, params object[] param)
        {
            Hashtable langH = null;

            // The table is cached with a file dependency, so editing the XML file evicts it and
            // the next call reparses it.
            if (HttpRuntime.Cache["Lang"] == null)
            {
                langH = GetLang();
                HttpRuntime.Cache.Insert("Lang", langH, new CacheDependency(Server.MapPath("~/XML/" + m_Lang + ".xml")));
            }
            else
            {
                langH = (Hashtable)HttpRuntime.Cache["Lang"];
            }

            // Keys are normalised by trimming slashes and lower-casing, so "/Home/" looks up
            // "home" and XML element names must be lower case to match.
            key = key.Trim('/');
            key = key.ToLower();

            if (langH.ContainsKey(key))
            {
                if (param.Length > 0)
                {
                    // Parameters fill the {0}, {1} placeholders of the translated text.
                    return string.Format((string)langH[key], param);
                }

                return (string)langH[key];
            }

            return "Not Translated";
        }

        private Hashtable GetLang()
        {
            Hashtable ht = new Hashtable();

            XmlDocument d = new XmlDocument();
            // Each child element of the root lang element becomes a key with its inner text as the
            // value; Hashtable.Add throws on a repeated element name.
            d.Load(Server.MapPath("~/XML/" + m_Lang + ".xml"));

            XmlNodeList l = d.SelectSingleNode("lang").ChildNodes;

            foreach (XmlNode n in l)
            {
                ht.Add(n.Name, n.InnerText);
            }

            return ht;
        }
    }
}
