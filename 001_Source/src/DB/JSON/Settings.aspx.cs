/*
 * Answers script calls on the current user's settings, chosen by the "a" query value: "load" reads
 * the LastFm and Theme columns of the user's tblUser row into a JSON object, "save" writes the
 * LastFm fields back, and "settheme" stores a theme. The two write actions reply with an empty
 * object "{}". Any other value writes just the opening brace. The reply is always sent as
 * text/plain.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;
using CALRIBEX.DB.Access;

namespace CALRIBEX.DB.JSON
{
	/// <summary>
	/// Settings screen that will be called from JavaScript.
	/// </summary>
	public class Settings : CALRIBEX.BasePage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			string action = Request.QueryString["a"];

			StringBuilder sb = new StringBuilder();
			// The opening brace is appended before the switch, so each case adds only its members
			// and its closing brace.
			sb.Append("{");

			switch (action)
			{
				#region Load
				case "load":
					using (CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						using (Mono.Data.Sqlite.SqliteDataReader rdr = db.GetDataReader("SELECT LastFmUser, LastFmTimeQuote, LastFmEnabled, Theme FROM tblUser WHERE UserId = {0}", UserId))
						{
							// If no row matches UserId, no members are written and the reply is
							// just "{}".
							if (rdr.Read())
							{
								sb.Append("\"LastFmUser\":\"" + HttpUtility.JavaScriptStringEncode(rdr["LastFmUser"].ToString()) + "\",");
								// The stored password is never sent back; this field is always
								// returned empty.
								sb.Append("\"LastFmPassword\":\"\",");
								// The stored flag is an integer: 1 becomes JSON true and any other
								// value false, lowercased to match JSON literals.
								sb.Append("\"LastFmEnabled\":" + (Convert.ToInt32(rdr["LastFmEnabled"]) == 1).ToString().ToLower() + ",");
								sb.Append("\"Theme\":\"" + HttpUtility.JavaScriptStringEncode(rdr["Theme"].ToString()) + "\"");
							}
						}
					}
					sb.Append("}");
					break;
				#endregion
				#region Save
				case "save":
					using (CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						string password = Request.QueryString["LastFmPassword"];
						// A missing password stays null, and a given one is trimmed, so input made
						// only of whitespace counts as empty below.
						if (password != null)
						{
							password = password.Trim();
						}

						string encryptedPassword = null;
						if (!string.IsNullOrEmpty(password))
						{
							encryptedPassword = CALRIBEX.DB.MOMDB.EncryptRijndael(password);
						}

						// With no new password, the second statement leaves LastFmPasswordCrypt
						// untouched, so saving with a blank password keeps the stored one. A
						// missing LastFmEnabled converts to false; any text other than true or
						// false makes Convert.ToBoolean throw.
						if (encryptedPassword != null)
						{
							db.Execute("UPDATE tblUser SET LastFmUser = '{0}', LastFmPasswordCrypt = '{1}', LastFmEnabled = {2} WHERE UserId = {3}", 
								(Request.QueryString["LastFmUser"] ?? ""), 
								encryptedPassword, 
								Convert.ToBoolean(Request.QueryString["LastFmEnabled"]), 
								UserId);
						}
						else
						{
							db.Execute("UPDATE tblUser SET LastFmUser = '{0}', LastFmEnabled = {1} WHERE UserId = {2}", 
								(Request.QueryString["LastFmUser"] ?? ""), 
								Convert.ToBoolean(Request.QueryString["LastFmEnabled"]), 
								UserId);
						}
					}
					sb.Append("}");
					break;
				#endregion
				#region SetTheme
				case "settheme":
					using (CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						// A missing "t" stores an empty theme.
						db.Execute("UPDATE tblUser SET Theme = '{0}' WHERE UserId = {1}", (Request.QueryString["t"] ?? ""), UserId);
					}
					sb.Append("}");
					break;
				#endregion
				#region default
				default:
					break;
				#endregion
			}

			Response.ContentType="text/plain";
			Response.Write(sb.ToString());
		}
	}
}
