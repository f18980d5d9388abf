/*
 * Code-behind for the genre item template that Browse loads. It derives from BaseUserControl and
 * its Page_Load is empty.
 */
using System;
using CALRIBEX.Abstraction;
using System.Security.Cryptography;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CALRIBEX.Templates {
public class genre_block : BaseUserControl {

	protected void Page_Load(object sender, EventArgs e) {
	}

} // class genre_block

} // namespace CALRIBEX.Templates
