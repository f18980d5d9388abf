/*
 * Admin page that manages user accounts in a GridView, handling edit, cancel, update, delete and
 * add. Each handler changes data through MOMDB and then rebinds the grid through the overridden
 * DataBind. Requests from non-admins get an "Unauthorized!" heading and end before any of this
 * runs.
 */
using System;
using CALRIBEX.Abstraction;
using System.Web.UI.WebControls;

namespace CALRIBEX.DB
{
	public partial class Users : CALRIBEX.BasePage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			if(!this.IsAdmin)
            {
                Response.Write("<h1>Unauthorized!</h1>");
                Response.End();
            }

            // The grid is bound only on first load; on postbacks the event handlers rebind after
            // their changes.
            if (!IsPostBack)
            {
                DataBind();
            }
		}

        protected void User_Edit(object sender, GridViewEditEventArgs e)
        {
            gvUser.EditIndex = e.NewEditIndex;
            DataBind();
        }
		
        protected void User_Cancel(object sender, GridViewCancelEditEventArgs e)
        {
            gvUser.EditIndex = -1;
            DataBind();
        }
		
        protected void User_Delete(object sender, GridViewDeleteEventArgs e)
        {
            // DataKeys holds the user id of the clicked row.
            int userid = Convert.ToInt32(gvUser.DataKeys[e.RowIndex].Value);

            bool ret = MOMDB.DeleteUser(userid);
            // When DeleteUser returns false, the page shows an alert saying the last admin cannot
            // be deleted.
            if (!ret)
            {
                ClientScript.RegisterStartupScript(this.GetType(), "NoDel", "alert('Cannot delete last admin!');", true);
            }

            DataBind();
        }

        protected void User_Update(object sender, GridViewUpdateEventArgs e)
        {
            int userid = Convert.ToInt32(gvUser.DataKeys[e.RowIndex].Value);
            // Values are read from the first control of cells 0, 1 and 2, so the grid's columns
            // must stay in the order name, password, admin.
            string name = ((TextBox)gvUser.Rows[e.RowIndex].Cells[0].Controls[0]).Text;
            string pass = ((TextBox)gvUser.Rows[e.RowIndex].Cells[1].Controls[0]).Text;
            bool admin = ((CheckBox)gvUser.Rows[e.RowIndex].Cells[2].Controls[0]).Checked;

            MOMDB.SaveUser(new User(userid, name, pass, admin));
            gvUser.EditIndex = -1;
            DataBind();
        }

        protected void AddUser_Click(object sender, EventArgs e)
        {
            // New users are built with id 0 before being passed to SaveUser.
            User user = new User(0, txtUsername.Text, txtPassword.Text, cbAdmin.Checked);
            MOMDB.SaveUser(user);
            DataBind();
        }
		
        /// <summary>
        /// Overriding DataBind makes every rebind on this page reload gvUser from MOMDB.GetUsers.
        /// </summary>
        public override void DataBind()
        {
            gvUser.DataSource = MOMDB.GetUsers();
            gvUser.DataBind();
        }
	}
}
