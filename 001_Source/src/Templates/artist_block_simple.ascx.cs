/*
 * Code-behind for a user control whose empty Page_Load adds no behaviour of its own.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;

using CALRIBEX.Abstraction;

namespace CALRIBEX.Templates
{
    public class artist_block_simple : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
