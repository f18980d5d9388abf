namespace CALRIBEX {
    
    public partial class Auth {
        
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        
        protected global::System.Web.UI.WebControls.TextBox txtUser;
        
        protected global::System.Web.UI.WebControls.TextBox txtPwd;
        
        protected global::System.Web.UI.WebControls.PlaceHolder plhPersist;
        
        protected global::System.Web.UI.WebControls.CheckBox cbPersist;
        
        protected global::System.Web.UI.WebControls.Button btnSubmit;
        
        protected global::System.Web.UI.WebControls.PlaceHolder plhNo;
    }
}
