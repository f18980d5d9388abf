/*
 * User control with an empty load handler; it runs no code itself.
 */
using System;

namespace CALRIBEX.Templates
{
    public class track_block : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
