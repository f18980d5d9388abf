/*
 * Header control whose GetOO gives the sort direction a column link should request, flipping the
 * current direction only when that column is already the sort column.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace CALRIBEX.Templates
{
    public partial class track_header : BaseUserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// With o=name and oo=ASC, GetOO("name") gives "DESC", while GetOO("year") gives "ASC"; any
        /// other oo value, or none, gives "ASC".
        /// </summary>
        protected string GetOO(string o)
        {
            if (o != Request.QueryString["o"])
            {
                return "ASC";
            }
            else
            {
                if (Request.QueryString["oo"] == "ASC")
                {
                    return "DESC";
                }
                else
                {
                    return "ASC";
                }
            }
        }
    }
}
