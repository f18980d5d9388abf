/*
 * Serves Wikipedia data to scripts as plain text. With a="search", it forwards the q term to the
 * opensearch API and returns the title list cut out of the reply. Otherwise, it returns a JSON
 * object with an HTML intro for an artist: a cached copy from tblArtist.ArtistWiki while its
 * expiry has not passed, or else the article wikitext from GetWikiContent, turned into HTML by a
 * chain of regex steps and cached again for seven days. The cache is looked up and stored by "ar",
 * while the article is fetched by "q".
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using CALRIBEX.DB;
using CALRIBEX.DB.Access;
using System.Xml;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace CALRIBEX.DB.JSON
{
	public class Wikipedia : System.Web.UI.Page
	{
		#region Page Load
		protected void Page_Load(object sender, EventArgs e)
		{
			string action = Request.QueryString["a"];
			string query = Request.QueryString["q"];
			Response.ContentType = "text/plain";

			switch (action)
			{
				#region Search
				case "search":
					// Opensearch replies with a JSON array whose first element is the search term
					// and whose second is the list of matching titles.
					WebRequest webRequest = WebRequest.Create("http://en.wikipedia.org/w/api.php?action=opensearch&format=json&limit=25&search=" + Server.UrlEncode(query));
					using (WebResponse webResponse = webRequest.GetResponse())
					using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
					{
						string searchResult = reader.ReadToEnd();

						// Keeps the text from one character past the first ",[" and drops the last
						// character: ["x",["X","X band"]] becomes ["X","X band"].
						if(searchResult != null)
						{
							// remove [" ... "]
							searchResult = searchResult.Substring(searchResult.IndexOf(",[") + 1);
							// remove trailing ]
							searchResult = searchResult.Substring(0, searchResult.Length - 1);
						}

						// return
						Response.Write(searchResult);
					}

					break;
				#endregion
				#region Get Artist Description
				default: // get artist
					string artistName = Request.QueryString["ar"];

					// look in cache for a description that has not expired yet
					string result = null;
					using (CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						using (Mono.Data.Sqlite.SqliteDataReader rdr = db.GetDataReader("SELECT ArtistWiki FROM tblArtist WHERE ArtistName = '{0}'", artistName ?? ""))
						{
							if (rdr.Read())
							{
								// Cached values have the form "ticks|html", where ticks is the
								// expiry time written when the entry was stored.
								if (rdr["ArtistWiki"] != DBNull.Value && (string)rdr["ArtistWiki"] != "")
								{
									string cached = (string)rdr["ArtistWiki"];
									DateTime timeout = new DateTime(long.Parse(cached.Substring(0, cached.IndexOf("|"))));

									// An expired entry leaves result null, so the article is
									// fetched again and the cache is refreshed below.
									if (DateTime.Now <= timeout)
									{ // date valid, take old value
										result = cached.Substring(cached.IndexOf("|") + 1);
									}
								}
							}
						}
					}

					if (result == null)
					{ // new non-cached value
						// GetWikiContent returns an empty string when the API gives no revision,
						// and the steps below then produce empty content.
						result = GetWikiContent(Server.UrlEncode(query));

						#region Post Processing
						// Keeps only the intro, meaning the text before the first "==" section
						// heading.
						if(result.IndexOf("==") > -1)
							result = result.Substring(0, result.IndexOf("=="));
						// Removes <ref ...>...</ref> footnotes and HTML comments before escaping,
						// because these patterns need the literal angle brackets.
						result = Regex.Replace(result, @"<ref[^>]+>.*?</ref>", "", RegexOptions.Singleline);
						result = Regex.Replace(result, @"<!--.*?(?=-->)-->", "", RegexOptions.Singleline);

						// replace ignore tags with tokens
						result = result.Replace("<", "&lt;");
						// Angle brackets still left in the article are escaped so they display as
						// text; after this step, any < or > comes only from the template
						// replacement below.
						result = result.Replace(">", "&gt;");

						// replace tokens with tags
						result = result.Replace("{{", "<");
						// Template braces become angle brackets so RemoveNestedTags can strip
						// templates with their nesting: "{{a {{b}} c}}" becomes "<a <b> c>" and is
						// removed whole.
						result = result.Replace("}}", ">");

						result = RemoveNestedTags(result);

						// do links
						result = Regex.Replace(result, @"\[\[[^\]\]]+\]\]", new MatchEvaluator(FixWikiLinks), RegexOptions.Singleline);
						// Internal [[...]] links are converted first; the anchors they produce
						// contain no square brackets, so this single-bracket pass only sees
						// external links.
						result = Regex.Replace(result, @"\[[^\]]+\]", new MatchEvaluator(FixExtLinks), RegexOptions.Singleline);

						// Triple quotes become bold before double quotes become italic, so '''x'''
						// is not read as italic.
						result = Regex.Replace(result, @"'''([^''']+)'''", @"<b>$1</b>", RegexOptions.Singleline);
						result = Regex.Replace(result, @"''([^'']+)''", @"<i>$1</i>", RegexOptions.Singleline);

						// the article's own tags stay escaped

						// trim
						result = result.Trim();

						// replace newlines with breaks
						result = result.Replace("\n", "<br/>");
						#endregion

						using (CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
						{
							// update value
							string wikiData = DateTime.Now.AddDays(7).Ticks.ToString() + "|" + result;
							// The expiry, seven days ahead, is stored in ticks before the
							// separator. If no row has this ArtistName, the UPDATE changes
							// nothing.
							db.Execute("UPDATE tblArtist SET ArtistWiki = '{0}' WHERE ArtistName = '{1}'", wikiData, artistName ?? "");
						}
					}

					// Backslashes are escaped before quotes so the backslashes added for quotes
					// are not doubled.
					Response.Write("{Content:\"" + result.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}");
					break;
				#endregion
			}
		}
		#endregion

		#region GetWikiContent
		/// <summary>
		/// Follows redirects by recursion: a text starting with "#REDIRECT [[Target]]" is replaced
		/// by the result of fetching Target. Returns "" when the reply holds no rev node.
		/// </summary>
		private string GetWikiContent(string query)
		{
			XmlDocument xDoc = RequestXml("http://en.wikipedia.org/w/api.php?action=query&prop=revisions&rvlimit=1&rvprop=content&format=xml&titles=" + query);
			XmlNodeList rev = xDoc.SelectNodes("/api/query/pages/page/revisions/rev");

			string result = "";
			if (rev.Count > 0)
			{
				result = rev[0].InnerText;
				if (result.ToUpper().StartsWith("#REDIRECT"))
				{ // more to follow!
					result = result.Substring(result.IndexOf("[[") + 2);
					result = result.Substring(0, result.IndexOf("]]"));

					// recusively go!
					return GetWikiContent(Server.UrlEncode(result));
				}
			}
			return result;
		}
		#endregion

		#region RemoveNestedTags
		/// <summary>
		/// Removes (nested) tags from the text.
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		private string RemoveNestedTags(string text)
		{
			// Balancing-group pattern: each inner < pushes DEPTH, each > pops it, and the
			// conditional makes the match fail while DEPTH is not empty, so a match runs from an
			// outer < to the > that closes it.
			string nestedPattern = @"
				<
				(?>
					< (?<DEPTH>)
					|
					> (?<-DEPTH>)
					|
					.?
				)*
				(?(DEPTH)(?!))
				>";

			Regex regEx = new Regex(nestedPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
			return regEx.Replace(text, "");
		}
		#endregion

		#region FixWikiLinks
		private static string FixWikiLinks(Match m)
		{
			// Brackets are removed, then "Target|Label" splits into a link target and shown text,
			// with only the first two parts used. Without a pipe, both are the same: [[Oslo|the
			// city]] links to /wiki/Oslo and shows "the city".
			string text = m.Value.Replace("[", "").Replace("]", "");
			string url = text;

			if (text.IndexOf("|") > -1)
			{
				string[] parts = text.Split(new char[] { '|' });
				url = parts[0];
				text = parts[1];
			}


			return "<a href=\"http://en.wikipedia.org/wiki/" + url + "\" target=\"_blank\">" + text + "</a>";
		}
		#endregion

		#region FixExtLinks
		private static string FixExtLinks(Match m)
		{
			string text = m.Value.Replace("[", "").Replace("]", "");

			// "[url label]" splits at the first space; a bare "[url]" shows the text "[1]".
			int pos = text.IndexOf(' ');
			if (pos > -1)
			{
				string url = text.Substring(0, pos);
				text = text.Substring(pos + 1);

				return "<a href=\"" + url + "\" target=\"_blank\">" + text + "</a>";
			}
			return "<a href=\"" + text + "\" target=\"_blank\">[1]</a>";
		}
		#endregion

		#region RequestXml
		private XmlDocument RequestXml(string url)
		{
			WebClient webClient = new WebClient();
			XmlDocument xDoc = new XmlDocument();
			MemoryStream stream = null;

			// The finally block closes the stream and disposes the WebClient whether the download
			// or parse succeeds or throws; exceptions still reach the caller.
			try
			{
				webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
				byte[] bytes = webClient.DownloadData(url);

				stream = new MemoryStream(bytes);
				xDoc = new XmlDocument();
				// With no resolver, Load does not fetch external DTDs or entities.
				xDoc.XmlResolver = null;
				xDoc.Load(stream);
			}
			finally
			{
				if (stream != null)
				{
					stream.Flush();
					stream.Close();
				}
				webClient.Dispose();
			}
			return xDoc;
		}
		#endregion
	}
}
