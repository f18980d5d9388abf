/*
 * Browses music folders on disk, keeping the position in ViewState across postbacks. With no
 * current directory, DataBind lists the paths of enabled top-level shares; otherwise it lists the
 * subdirectories and .mp3/.wma files of CurrentDirectory. Dir_DataBound tags each directory link
 * as "Root" or "Child", and Dir_Click uses that tag to decide whether the clicked path also
 * becomes CurrentRoot, which ParentDirectory uses to stop going up past the share. An empty target
 * resets the view to the share list.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.IO;

namespace CALRIBEX
{
	public class Files : CALRIBEX.BasePage
	{
		protected HtmlForm Form1;
		protected Repeater rptDir;
		protected Repeater rptTrack;

        #region Properties
		/// <summary>
		/// The share path the user entered from; it is null while the share list is shown.
		/// </summary>
		protected string CurrentRoot
		{
			get
			{
				if (this.ViewState["CurrentRoot"] == null)
				{
					return null;
				}
				return this.ViewState["CurrentRoot"].ToString();
			}
			set
			{
				this.ViewState["CurrentRoot"] = value;
			}
		}

		protected string CurrentDirectory
		{
			get
			{
				if (this.ViewState["DirectoryCurrent"] == null)
				{
					return null;
				}
				return this.ViewState["DirectoryCurrent"].ToString();
			}
			set
			{
				this.ViewState["DirectoryCurrent"] = value;
			}
		}

		protected string DirectoryCrumbs
		{
			get
			{
				if (this.ViewState["DirectoryCrumbs"] == null)
				{
					return "";
				}
				return this.ViewState["DirectoryCrumbs"].ToString();
			}
			set
			{
				this.ViewState["DirectoryCrumbs"] = value;
			}
		}

		/// <summary>
		/// Gives the folder one level up, or "" when CurrentDirectory is null or no longer than
		/// CurrentRoot. Example: root "/music", current "/music/rock/" trims to "/music/rock" and
		/// is cut at the last separator to "/music"; since 12 characters exceed 6, "/music" is
		/// returned.
		/// </summary>
		protected string ParentDirectory
		{
			get
			{
				if (CurrentDirectory != null)
				{
					string parentDir = CurrentDirectory.TrimEnd(Path.DirectorySeparatorChar);
					parentDir = parentDir.Substring(0, parentDir.LastIndexOf(Path.DirectorySeparatorChar));

					if (CurrentDirectory.Length > CurrentRoot.Length)
					{
						return parentDir;
					}
				}
				return "";
			}
		}
        #endregion

        #region Page Load and Databind
        protected void Page_Load(object sender, EventArgs e)
		{
			// Binds only on the first load; on postbacks Dir_Click rebinds after changing the
			// position.
			if (!IsPostBack)
			{
				DataBind();
			}
		}

		public override void DataBind()
		{
			if (CurrentDirectory != null)
			{
				rptDir.DataSource = Directory.GetDirectories(CurrentDirectory);

                // music
				List<string> filteredFiles = new List<string>();
				string[] files = Directory.GetFiles(CurrentDirectory);

				for (int j = 0; j < files.Length; j++)
				{
					// The extension check is lowercased, so ".MP3" also matches; every other file
					// type is left out.
					if (files[j].ToLower().EndsWith(".mp3") || files[j].ToLower().EndsWith(".wma"))
					{
						filteredFiles.Add(files[j]);
					}
				}
                rptTrack.DataSource = filteredFiles;
			}
			else
			{
                // root level, get dir's
                List<string> values = new List<string>();
                List<CALRIBEX.Abstraction.Share> shares = CALRIBEX.DB.MOMDB.GetShares();

                foreach(CALRIBEX.Abstraction.Share share in shares)
                {
                    // Only enabled shares with ParentId 0 appear at the root.
                    if(share.Enabled && share.ParentId == 0)
                    {
                        values.Add(share.Path);
                    }
                }
				rptDir.DataSource = values;
			}
			base.DataBind();
		}
        #endregion

        #region Middle man events
		protected void Dir_DataBound(object sender, RepeaterItemEventArgs e)
		{
			// Data items get a command name from the listing level: entries of the share list get
			// "Root", and entries inside a folder get "Child".
			if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
			{
				if (CurrentDirectory == null)
				{
					((LinkButton)e.Item.FindControl("lbDir")).CommandName = "Root";
				}
				else
				{ // go down in the hierarchy
					((LinkButton)e.Item.FindControl("lbDir")).CommandName = "Child";
				}
			}
			else if (e.Item.ItemType == ListItemType.Header && CurrentRoot == null)
			{
				e.Item.FindControl("lbParent").Visible = false;
			}
		}
		#endregion
			   
		#region Button Click
		protected void Dir_Click(object sender, EventArgs e)
		{
			string target = ((LinkButton)sender).CommandArgument;

			// An empty argument clears both positions and returns to the share list.
			if (target == "")
			{
				CurrentDirectory = null;
				CurrentRoot = null;
			}
			else
			{ // start subdir
				CurrentDirectory = target;
				// Only a click in the share list sets CurrentRoot; moving into child folders keeps
				// the root so ParentDirectory can stop at it.
				if (((LinkButton)sender).CommandName == "Root")
				{
					CurrentRoot = target;
				}
			}
			DataBind();
		}
		#endregion

        #region Helpers
		protected string GetDirectoryName(string path)
		{
			string[] parts = path.Split(Path.DirectorySeparatorChar);
			return parts[parts.Length - 1];
		}

		protected string GetFileName(string path)
		{
			string[] parts = path.Split(Path.DirectorySeparatorChar);
			string item = parts[parts.Length - 1];

			// Drops the text from the last dot onward: "01 song.live.mp3" gives "01 song.live".
			item = item.Substring(0, item.LastIndexOf('.'));

			return item;
		}

		protected string GetJsDirectory()
		{
			if (CurrentDirectory == null)
			{
				return "";
			}
			else
			{
				// Doubles backslashes so the path can sit inside a JavaScript string literal.
				return CurrentDirectory.Replace("\\", "\\\\");
			}
		}
        #endregion
	}
}
