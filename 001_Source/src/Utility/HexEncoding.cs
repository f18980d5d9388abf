using System;
using System.Text;

namespace CALRIBEX.Utility {
	public class HexEncoding {
		/// <summary>
		/// Hex text of a byte array (two digits a byte)
		/// </summary>
		public static string ToString(byte[] bytes) {
			StringBuilder sb = new StringBuilder(bytes.Length * 2);
			foreach (byte b in bytes) {
				// X2 gives two upper-case digits per byte; for example, { 0x0A, 0xFF } gives
				// "0AFF".
				sb.Append(b.ToString("X2"));
			}
			return sb.ToString();
		}
	}
}
