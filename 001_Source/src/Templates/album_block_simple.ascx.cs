/*
 * Simple-mode album item type. Browse checks for it to add table separator rows, and its Page_Load
 * is empty.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Cryptography;

namespace CALRIBEX.Templates {
public class album_block_simple : System.Web.UI.UserControl {

	protected void Page_Load(object sender, EventArgs e) {
	}

} // class album_block_simple

} // namespace CALRIBEX.Templates
