/*
 * Inherits BaseUserControl, so it throws unless placed on a BasePage.
 */
using System;

namespace CALRIBEX.Templates
{
	public class artist_simple_header : BaseUserControl
	{
		protected void Page_Load(object sender, EventArgs e)
		{

		}
	}
}
