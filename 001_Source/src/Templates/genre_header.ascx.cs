/*
 * Load handler is empty; the BaseUserControl base requires a hosting BasePage.
 */
using System;

namespace CALRIBEX.Templates
{
	public class genre_header : BaseUserControl
	{
		protected void Page_Load(object sender, EventArgs e)
		{

		}
	}
}
