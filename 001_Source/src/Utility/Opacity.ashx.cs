/*
 * Serves a small PNG whose pixels are filled with a color at a chosen transparency. The o
 * parameter is a percentage clamped to 0 through 100 and c is a hex color without its hash sign.
 * The template opacity.png is painted, saved to memory, stripped of its gAMA chunk by
 * RemoveImageGamma and written out.
 */
using System;
using System.Web;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web.Security;
using CALRIBEX.Utility;

namespace CALRIBEX.Utility {
	public class Opacity : IHttpHandler {
		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context) {
			double opacity = 0.5;
			Color color = Color.Black;
			if (!String.IsNullOrEmpty(context.Request.QueryString["o"])) {
				// o=40 gives 0.4 and an alpha of 102 below; the default 0.5 gives
				// Convert.ToInt32(127.5), which is 128.
				opacity = double.Parse(context.Request.QueryString["o"]) / 100.0;
			}
			if (!String.IsNullOrEmpty(context.Request.QueryString["c"])) {
				color = ColorTranslator.FromHtml("#" + context.Request.QueryString["c"]);
			}
			if (opacity > 1.0) {
				opacity = 1.0;
			} else if (opacity < 0.0) {
				opacity = 0.0;
			}
			Image image = Image.FromFile(context.Server.MapPath("opacity.png"));
			Graphics g = Graphics.FromImage(image);
			SolidBrush brush = new SolidBrush(Color.FromArgb(Convert.ToInt32(opacity * 255), color));
			MemoryStream stream = new MemoryStream();
			try {
				// Only the 5 by 5 area at the top left is painted.
				g.FillRectangle(brush, 0, 0, 5, 5);
				image.Save(stream, ImageFormat.Png);
				byte[] buffer = RemoveImageGamma(stream.ToArray());
				context.Response.ContentType = "image/png";
				context.Response.BinaryWrite(buffer);
			} finally {
				brush.Dispose();
				g.Dispose();
				image.Dispose();
				stream.Dispose();
			}
			context.Response.End();
		}

		public byte[] RemoveImageGamma(byte[] input) {
			// A gAMA chunk is 16 bytes of length, type, four data bytes and CRC; FindOffset
			// returns the start of its length field, so the two copies skip exactly that chunk.
			int offset = FindOffset("gAMA", input);
			if (offset > -1) {
				// remove gAMA chunk (16 bytes)
				byte[] output = new byte[input.Length - 16];
				Array.Copy(input, 0, output, 0, offset);
				Array.Copy(input, offset + 16, output, offset, input.Length - offset - 16);
				return output;
			}
			return input;
		}

		private int FindOffset(string chunkName, byte[] data) {
			if (chunkName.Length == 4) {
				// The name is compared at i+4, past the 4-byte length field, so i marks where the
				// chunk starts; the first match anywhere in the data wins.
				for (int i = 0; i + 7 < data.Length; i++) {
					if (data[i + 4] == chunkName[0] && data[i + 5] == chunkName[1] && data[i + 6] == chunkName[2] && data[i + 7] == chunkName[3]) {
						return i;
					}
				}
			}
			return -1;
		}

		public bool IsReusable {
			get {
				return false;
			}
		}

		#endregion
	}
}
