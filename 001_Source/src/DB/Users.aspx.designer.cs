namespace CALRIBEX.DB
{
	public partial class Users
	{
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;
		protected global::System.Web.UI.WebControls.GridView gvUser;
		protected global::System.Web.UI.WebControls.TextBox txtUsername;
		protected global::System.Web.UI.WebControls.TextBox txtPassword;
		protected global::System.Web.UI.WebControls.CheckBox cbAdmin;
	}
}
