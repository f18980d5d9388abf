/*
 * Serves a JPEG thumbnail of a cover image, scaling its longer side to size pixels (150 by
 * default) while keeping the aspect ratio; a missing file is replaced by Images/case.jpg.
 */
using System;
using System.Web;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;


namespace CALRIBEX.Utility {
	
	public class ScaledImage : IHttpHandler {
		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context) {
			int size = context.Request.QueryString["size"] != null ? Int32.Parse(context.Request.QueryString["size"]) : 150;
			string cover = context.Request.QueryString["cover"];
			// cover is resolved relative to the parent of the handler's folder.
			string filePath= context.Server.MapPath(".."+Path.DirectorySeparatorChar+cover);
			if(!File.Exists(filePath)){
				// Set "_new_" cover instead (so we don't break img tag)
				filePath= context.Server.MapPath(".."+Path.DirectorySeparatorChar+"Images"+Path.DirectorySeparatorChar+"case.jpg");
			}

			int newImageWidth = 0;
			int newImageHeight = 0;
			Image image = Image.FromFile(filePath);
			Image thumb = null;
			// An image reporting zero width or height writes no body.
			if (image.Width > 0 && image.Height > 0) {
				// Example: a 600 by 400 image at size 150 becomes 150 by 100; square images take
				// the else branch and come out size by size.
				if (image.Width > image.Height) {
					newImageWidth = size;
					newImageHeight = Convert.ToInt32(((double)size / (double)image.Width) * image.Height);
				} else {
					newImageHeight = size;
					newImageWidth = Convert.ToInt32(((double)size / (double)image.Height) * image.Width);
				}
				context.Response.ContentType = "image/jpeg";
				try {
					thumb = image.GetThumbnailImage(newImageWidth, newImageHeight, ThumbnailCallback, IntPtr.Zero);
					thumb.Save(context.Response.OutputStream, ImageFormat.Jpeg);
				} finally {
					if (thumb != null) thumb.Dispose();
					image.Dispose();
				}
			}
		}
		/// <summary>
		/// GetThumbnailImage requires this abort callback; returning false never asks it to abort.
		/// </summary>
		private bool ThumbnailCallback() {
			return false;
		}

		public bool IsReusable {
			get {
				return false;
			}
		}

		#endregion
	}
}
