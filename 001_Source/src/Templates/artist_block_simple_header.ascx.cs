/*
 * Code-behind for a plain user control with an empty load handler.
 */
using System;

namespace CALRIBEX.Templates
{
	public class artist_block_simple_header : System.Web.UI.UserControl
	{
		protected void Page_Load(object sender, EventArgs e)
		{

		}
	}
}
