/*
 * Answers an artist lookup chosen by the ac query value with JavaScript object-literal text that
 * uses single-quoted strings. The similar, topalbums and toptracks actions fetch an Audioscrobbler
 * XML feed through RequestXml and copy selected nodes into the output. The recommend action
 * combines the user's recent play history from the SQLite database with similar-artist feeds into
 * a scored list. Each entry in that list is flagged by whether the artist exists in the
 * collection. All output is built in one StringBuilder and written as text/plain; an unknown
 * action writes only the opening {Result:[ text.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

using CALRIBEX.Abstraction;

namespace CALRIBEX.DB.JSON
{
	public class LastFm : BasePage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			string action = this.Request.QueryString["ac"];
			string artist = this.Request.QueryString["a"];

			// Turns the collection's sorted form back into natural order, so "Beatles, The"
			// becomes "The Beatles"; the check needs the suffix to come after position 0.
			if (artist.IndexOf(", The") > 0)
			{
				artist = "The " + artist.Replace(", The", "");
			}

			// For example, "Simon & Garfunkel" becomes "Simon  And  Garfunkel" with doubled
			// spaces.
			artist = artist.Replace("&", " And ");

			XmlDocument xdoc = null;

			int count = 0;
			
			// Each case appends items that end in a comma, removes the last comma when its node
			// list is non-empty, then closes the array.
			StringBuilder result = new StringBuilder("{Result:[");

			switch (action)
			{
				case ("similar"):

					xdoc = RequestXml("http://ws.audioscrobbler.com/1.0/artist/" + HttpContext.Current.Server.UrlEncode(artist) + "/similar.xml");

					XmlNodeList similarArtists = xdoc.SelectNodes("/similarartists/artist");

					foreach (XmlNode artistNode in similarArtists)
					{
						// Backslash-escapes single quotes because the name is emitted inside a
						// single-quoted literal.
						string name = artistNode.SelectSingleNode("name").InnerText.Replace("'", "\\'");
						string url = artistNode.SelectSingleNode("url").InnerText;
						string image = artistNode.SelectSingleNode("image").InnerText;

						result.Append("{Artist:'" + name + "',Image:'" + image + "',Url:'" + url + "'},");

						// The check runs after appending, so count is 19 on the 20th node and at
						// most 20 artists are emitted.
						if (count >= 19)
						{
							break;
						}

						count++;
					}

					// Uses the size of the whole node list, but any non-empty list emits at least
					// one item, so a trailing comma exists to remove.
					if (similarArtists.Count > 0)
					{
						result.Remove(result.Length - 1, 1);
					}

					result.Append("]}");
					break;

                case("topalbums"):

					xdoc = RequestXml("http://ws.audioscrobbler.com/1.0/artist/" + HttpContext.Current.Server.UrlEncode(artist) + "/topalbums.xml");

					XmlNodeList topAlbums = xdoc.SelectNodes("/topalbums/album");

					foreach (XmlNode albumNode in topAlbums)
					{
						string name = albumNode.SelectSingleNode("name").InnerText.Replace("'", "\\'");

						string url = "";
						
						// The image is optional: the small child of image is used when present,
						// otherwise the image stays empty.
						XmlNode imageNode = albumNode.SelectSingleNode("image");

						if(imageNode != null)
						{
							imageNode = imageNode.SelectSingleNode("small");

							if(imageNode != null)
							{
								url = imageNode.InnerText;
							}
						}
						
						result.Append("{Album:'" + name + "',Image:'" + url + "'},");

						// The same pattern with 9 emits at most 10 albums.
						if (count >= 9)
						{
							break;
						}

						count++;
					}

					if (topAlbums.Count > 0)
					{
						result.Remove(result.Length - 1, 1);
					}

					result.Append("]}");
					break;

                case("toptracks"):

					xdoc = RequestXml("http://ws.audioscrobbler.com/1.0/artist/" + HttpContext.Current.Server.UrlEncode(artist) + "/toptracks.xml");

					XmlNodeList topTracks = xdoc.SelectNodes("/mostknowntracks/track");

					// Tracks have no limit and are emitted as bare quoted names.
					foreach (XmlNode trackNode in topTracks)
					{
						string name = trackNode.SelectSingleNode("name").InnerText.Replace("'", "\\'");

						result.Append("'" + name + "',");
					}

					if (topTracks.Count > 0)
					{
						result.Remove(result.Length - 1, 1);
					}

					result.Append("]}");
					break;

                // Scoring takes the user's 300 most recent plays and counts them per artist,
                // keeping the top 10 artists. For each of those it fetches up to 10 similar
                // artists and adds match × play count to each similar name's score.
                case("recommend"):

					// Get Top Artist
					var artists = new Dictionary<string, int>();

						// The {0} placeholder receives UserId through SqliteServer's formatting.
						var queryRecommendedStr = 
								"SELECT tblArtist.ArtistName AS ArtistName, Count(*) AS ArtistCount\r\n" 
								+ "\t\t\t\t\t\t\t\tFROM tblTrack \r\n"
							+ "\t\t\t\t\t\t\t\tINNER JOIN tblArtist ON tblTrack.ArtistId = tblArtist.ArtistId \r\n"
							+ "\t\t\t\t\t\t\t\tWHERE tblTrack.TrackId \r\n"
							+ "\t\t\t\t\t\t\t\tIN (SELECT TrackId FROM tblHistory WHERE UserId = {0} ORDER BY DatePlayed DESC LIMIT 0, 300)\r\n"
							+ "\t\t\t\t\t\t\t\tGROUP BY tblArtist.ArtistName\r\n"
							+ "\t\t\t\t\t\t\t\tORDER BY ArtistCount DESC";

					using (var svr = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						count = 0;

						using (var reader = svr.GetDataReader(queryRecommendedStr, this.UserId))
						{
							// Rows whose name contains "various artist" are skipped and do not
							// count toward the 10 kept artists.
							while (reader.Read() && count < 10)
							{
								if(reader["ArtistName"].ToString().ToLower().IndexOf("various artist") > -1)
									continue;

								// The query groups by ArtistName, so the keys added here are
								// distinct.
								artists.Add(reader["ArtistName"].ToString(), Convert.ToInt32(reader["ArtistCount"]));
								count++;
							}
						}
					}

					// Build results
					var list = new Dictionary<string, double>();

					foreach(var artistKVP in artists)
					{
						xdoc = RequestXml("http://ws.audioscrobbler.com/1.0/artist/" + HttpContext.Current.Server.UrlEncode(artistKVP.Key) + "/similar.xml");

						similarArtists = xdoc.SelectNodes("/similarartists/artist");

						count = 0;

						foreach (XmlNode artistNode in similarArtists)
						{
							string name = artistNode.SelectSingleNode("name").InnerText;

							// Rewrites names into the collection's "Name, The" form, e.g. "The
							// Who" becomes "Who, The", so they can be matched against tblArtist.
							if(name.ToLower().StartsWith("the "))
							{
								name = name.Substring(4) + ", The";
							}

							// Parsing with the invariant culture keeps the decimal point valid on
							// any server locale.
							var match = double.Parse(artistNode.SelectSingleNode("match").InnerText, CultureInfo.InvariantCulture);

							// Ignore duplicates
							if (!list.ContainsKey(name))
							{
								// A name similar to several top artists accumulates every
								// contribution. For example, match 0.8 against an artist played 12
								// times plus 0.5 against one played 4 times gives 9.6 + 2 = 11.6.
								list.Add(name, match * artistKVP.Value);
							}
							else
							{
								list[name] += match * artistKVP.Value;
							}
							
							// At most 10 similar artists are taken per top artist.
							if (count >= 9)
							{
								break;
							}

							count++;
						}
					}

					var resultList = new List<KeyValuePair<string, double>>();
					resultList.AddRange(list);

					// Comparing kvp2 against kvp1 sorts by score in descending order, highest
					// first.
					resultList.Sort(delegate(KeyValuePair<string, double> kvp1, KeyValuePair<string, double> kvp2)
					{
						return Comparer<double>.Default.Compare(kvp2.Value, kvp1.Value);
					});

					// The dictionary is reused to hold the names found in the collection.
					artists.Clear();

					// Find which artist exists in collection
					var queryArtist = new StringBuilder();

					foreach (var rec in resultList)
					{
						// Builds a quoted IN list with single quotes doubled for SQL.
						queryArtist.Append("'" + rec.Key.Replace("'", "''") + "',");
					}

					var recommend = "SELECT ArtistName FROM tblArtist WHERE ArtistName IN (" + queryArtist.ToString().TrimEnd(',') + ")";

					using (var svr = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						using (var reader = svr.GetDataReader(recommend))
						{
							while (reader.Read())
							{
								artists.Add(reader["ArtistName"].ToString(), 1);
							}
						}
					}

					foreach(var rec in resultList)
					{
						// rec is Artist name, indexed by priority

						// Check collection
						bool exists = false;

						foreach(var artistKVP in artists)
						{
							// Compares lower-cased names, so letter case does not affect the
							// Exists flag.
							if(rec.Key.ToLower() == artistKVP.Key.ToLower())
							{
								exists = true;
								break;
							}
						}

                        // Every scored artist is emitted in score order, with Exists as a bare
                        // true or false.
                        result.Append("{Artist:'" + rec.Key.Replace("'", "\\'") + "',Exists:" + exists.ToString().ToLower() + "},");
					}

					if (resultList.Count > 0)
					{
						result.Remove(result.Length - 1, 1);
					}

					result.Append("]}");
					break;

				default:
					break;
			}

			this.Response.ContentType = "text/plain";
			this.Response.Write(result.ToString());			
		}

		/// <summary>
		/// Downloads the URL's bytes and parses them as XML with XmlResolver set to null, so DTDs
		/// and entities referenced by the response are not fetched. Network and parse errors
		/// propagate to Page_Load; the stream and the WebClient are released in finally.
		/// </summary>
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
				if (MS != null)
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
