/*
 * Returns lyrics for the track id as {"lyrics": ...}, with <br/> line breaks. A positive id loads
 * the track through MOMDB and uses its stored lyric when there is one. Otherwise the names are
 * normalised and three lookups run in turn: LyricWiki, Lyricsfly, then LyricWiki again with a
 * leading "The " toggled. Lyrics found on the web are saved back when CacheLyrics is on, and "No
 * lyrics found." is returned when every lookup fails.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;

using CALRIBEX.LyricWiki;

namespace CALRIBEX.DB.JSON
{
	public class Lyrics : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			var id = Int32.Parse(this.Request.QueryString["id"]);

			var artist = "";
			var song = "";

			string lyrics = null;

			this.Response.ContentType = "text/plain";

			// With an id of 0 or less, the artist and song stay empty and go straight to the web
			// lookups.
			if (id > 0)
			{
				var track = MOMDB.GetTrack(id, true);

				artist = track.TrackArtist;
				song = track.Name;

				if (!string.IsNullOrEmpty(track.Lyric))
				{
					// Stored lyrics keep \n line breaks; the save step converts <br/> back to \n.
					lyrics = track.Lyric.Replace("\n", "<br/>");
				}
			}

			if (string.IsNullOrEmpty(lyrics))
			{
				if (artist.IndexOf(", The") > 0)
				{
					artist = "The " + artist.Replace(", The", "");
				}

				artist = artist.Replace("&", " And ");

				song = song.Replace("/", " ");
				song = song.Replace("&", " And ");

				lyrics = GetLyricsFromWiki(artist, song);

				if (lyrics == null)
				{
					lyrics = GetLyricsFromLyricsFly(artist, song);
				}

				if (lyrics == null)
				{
					// Toggles the article, e.g. "The Doors" becomes "Doors" and "Doors" becomes
					// "The Doors".
					if (artist.ToLower().StartsWith("the "))
					{
						artist = artist.Substring(4);
					}
					else
					{
						artist = "The " + artist;
					}

					lyrics = GetLyricsFromWiki(artist, song);
				}

				if (lyrics == null)
				{
					lyrics = "No lyrics found.";
				}
				else
				{
					// The CacheLyrics setting must exist with a true or false value, or
					// Boolean.Parse throws.
					if (id > 0 && Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["CacheLyrics"]))
					{
						MOMDB.SaveLyrics(id, lyrics.Replace("<br/>", "\n"));
					}
				}
			}

			// JavaScriptStringEncode escapes quotes and control characters so the value fits
			// inside the JSON string.
			this.Response.Write("{\"lyrics\":\"" + HttpUtility.JavaScriptStringEncode(lyrics) + "\"}");
		}

		private string GetLyricsFromLyricsFly(string artist, string song)
		{
			string result = null;

			string api = "YOUR_LYRICSFLY_API_KEY";

			artist = FixNameForLyricsFly(artist);
			song = FixNameForLyricsFly(song);

			// Any failure leaves the result null, so the caller moves on to the next lookup.
			try
			{
				XmlDocument xdoc = RequestXml("http://lyricsfly.com/api/api.php?i=" + api + "&a=" + artist + "&t=" + song);

				if (xdoc != null)
				{
					XmlNodeList lyricsNodes = xdoc.SelectNodes("/start/sg/tx");

					if (lyricsNodes.Count > 0)
					{
						result = lyricsNodes[0].InnerText;
						// Raw newlines are dropped and the API's [br] markers become <br/>.
						result = result.Replace("\n", "").Replace("[br]", "<br/>");
					}
				}
			}
			catch
			{
			}

			return result;
		}

		private string GetLyricsFromWiki(string artist, string song)
		{
			string result = null;

			using (var lw = new LyricWiki.LyricWiki())
			{
				LyricsResult lyricsResult = null;

				try
				{
					lyricsResult = lw.getSong(artist, song);
				}
				catch
				{
				}

                // "not found" in any letter case, with surrounding whitespace, counts as no
                // result.
                if (lyricsResult != null && lyricsResult.lyrics.Trim().ToLower() != "not found")
				{
                    result = lyricsResult.lyrics.Replace("\n", "<br/>");
				}
			}

			return result;
		}

		/// <summary>
		/// Keeps spaces, digits and ASCII letters and replaces every other character with %, so
		/// "AC/DC" becomes "AC%DC".
		/// </summary>
		private string FixNameForLyricsFly(string name)
		{
			var chrsname = name.ToCharArray();

			for (int i = 0; i < chrsname.Length; i++)
			{
				int chrint = chrsname[i];

				if (chrint == 32)
					continue;

				if (chrint >= 48 && chrint <= 57)
					continue;

				if (chrint >= 65 && chrint <= 90)
					continue;

				if (chrint >= 97 && chrint <= 122)
					continue;

				chrsname[i] = '%';
			}

			return new string(chrsname);
		}

		private XmlDocument RequestXml(string url)
		{
			WebClient w = new WebClient();
			XmlDocument xdoc = new XmlDocument();

			MemoryStream MS = null;

			try
			{
				w.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

				byte[] ResponseInBytes = w.DownloadData(url);

				MS = new MemoryStream(ResponseInBytes);
				xdoc = new XmlDocument();
				xdoc.XmlResolver = null;
				xdoc.Load(MS);
			}
			finally
			{
				if(MS != null)
				{
					MS.Flush();
					MS.Close();
				}

				w.Dispose();
			}

			return xdoc;
		}
	}
}
