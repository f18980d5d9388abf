/*
 * Code-behind for a user control derived from BaseUserControl; its Page_Load handler does nothing.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using CALRIBEX.DB;

namespace CALRIBEX.Templates
{
    public class album_simple_header : CALRIBEX.BaseUserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
