namespace CALRIBEX {
    
    public partial class Browse {
        
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl heading;
        
        protected global::System.Web.UI.WebControls.PlaceHolder plhTrack;
        
        protected global::System.Web.UI.WebControls.TextBox txtQuery;
        
        protected global::System.Web.UI.WebControls.CheckBox cbLyric;
        
        protected global::System.Web.UI.WebControls.Button btnSearch;
        
        protected global::System.Web.UI.WebControls.DropDownList ddlPage;
        
        protected global::System.Web.UI.WebControls.PlaceHolder plhHistory;
        
        protected global::System.Web.UI.WebControls.Repeater rptYear;
        
        protected global::System.Web.UI.WebControls.Repeater rptMonth;
        
        protected global::System.Web.UI.WebControls.Repeater rptDay;
        
        protected global::System.Web.UI.WebControls.Repeater rptCommon;
        
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ArtistInfo;
    }
}
