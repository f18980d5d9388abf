/*
 * Admin page that runs whatever statement is typed into txtSQL against the default database and
 * reports the outcome in lblError. For non-admins, Page_Load ends the response before any postback
 * click handler can run.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using CALRIBEX.DB.Access;

namespace CALRIBEX.DB
{
	public class SqlConsole : CALRIBEX.BasePage
	{
		protected HtmlForm form1;
		protected Label lblError;
		protected TextBox txtSQL;
		protected Button btnSQL;

		protected void Page_Load(object sender, EventArgs e)
		{
			if (!IsAdmin)
			{
				Response.Write("<html><h1>Unauthorized!</h1></html");
				Response.End();
			}
		}

		protected void SQL_Click(object sender, EventArgs e)
		{
			using (CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				// succeeded starts true and is cleared only in the catch, so the success text
				// appears only when Execute returned without throwing.
				bool succeeded = true;
				try
				{
					db.Execute(txtSQL.Text);
				}
				catch (Exception ex)
				{
					succeeded = false;

					lblError.CssClass = "Error";
					lblError.Text = "Error: " + ex.Message;
				}

				if (succeeded)
				{
					lblError.CssClass = "Success";
					lblError.Text = "Successfully executed statement.";
				}
			}

			// Rebinds the page after the label text and style are set.
			this.DataBind();
		}
	}
}
