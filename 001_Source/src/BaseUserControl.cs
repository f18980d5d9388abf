using System;

namespace CALRIBEX
{
	/// <summary>
	/// Easy way to get at Translate from a user control
	/// </summary>
	public class BaseUserControl : System.Web.UI.UserControl
	{
		private BasePage m_BasePage;

		protected override void OnInit(EventArgs e)
		{
			// Checked in OnInit so Translate and CALRIBEXTheme can rely on m_BasePage; any other
			// page fails early.
			if(! (Page is BasePage))
			{
				throw new Exception("This control can only exist on BasePage");
			}

			m_BasePage = (BasePage)Page;
			base.OnInit(e);
		}

		public string CALRIBEXTheme
		{
			get { return m_BasePage.CALRIBEXTheme; }
		}

		public string Translate(string key, params object[] param)
		{
			return m_BasePage.Translate(key, param);
		}
	}
}
