using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CALRIBEX.Utility;
using System.IO;

namespace CALRIBEX {
	public class Default : CALRIBEX.BasePage {
		protected System.Web.UI.WebControls.Label lblTheme;
		protected System.Web.UI.WebControls.DropDownList ddlTheme;
		protected System.Web.UI.WebControls.PlaceHolder plhAdmin;
		
		/// <summary>
		/// Defaults to "full"; a non-empty ListMode cookie overrides it and is lowercased.
		/// </summary>
		protected string ListMode = "full";

		protected void Page_Load(object sender, System.EventArgs e) {
			if (Request.Cookies["ListMode"] != null && !String.IsNullOrEmpty(Request.Cookies["ListMode"].Value)) {
				ListMode = Request.Cookies["ListMode"].Value.ToLower();
			}

			// Loop through the theme stylesheets to set up the theme picker.
			string[] cssFiles = Directory.GetFiles(Server.MapPath("Css" + Path.DirectorySeparatorChar + "themes"),"*.css",SearchOption.TopDirectoryOnly);
			for(int j=0;j<cssFiles.Length;j++){
				string[] arrDirs = cssFiles[j].Split(Path.DirectorySeparatorChar);
				// Drops the extension from the file name, so "blue.css" becomes "blue", which is
				// the value sent to SetTheme.
				string cssFileName = arrDirs[arrDirs.Length-1].Replace(".css","");
				// Capitalises the fallback label, e.g. "blue" becomes "Blue".
				string textDescription = cssFileName.Substring(0,1).ToUpper() + cssFileName.Substring(1).ToLower();

				// Check to see if we've got a Theme name..
				string themeName = null;
				TextReader reader = null;
				// If the file can't be read, themeName stays null and the capitalised file name is
				// shown.
				try{
					reader = new StreamReader(cssFiles[j]);
					themeName = reader.ReadLine();
				} catch { // Do nothing as it means we can't read the file..
				} finally {
					if (reader != null) {
						reader.Close();
						reader.Dispose();
					}
				}
				
				// A first line such as /* name=Green */ overrides the display name of the theme.
				if(themeName!=null && themeName.StartsWith("/*") && themeName.IndexOf("=") > -1 ) {
					// Strip the comments away
					themeName = themeName.Replace("/*","").Replace("*/","").Trim();
					arrDirs = themeName.Split('=');
					textDescription = arrDirs[1].Trim();
				}

				ddlTheme.Items.Add(new ListItem(textDescription,cssFileName));
			}
			ddlTheme.Attributes.Add("onchange","window.CALRIBEX.SetTheme(this.options[this.options.selectedIndex].value);");
			DataBind();
		}
	}
}
