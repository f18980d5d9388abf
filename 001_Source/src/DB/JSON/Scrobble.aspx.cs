/*
 * Reports a track to the Audioscrobbler submission protocol, either as now-playing or as a play,
 * chosen by the mode query value. It reads the track's names, duration and number from SQLite and
 * applies a minimum-playtime rule to submissions. It then performs the handshake with an MD5 token
 * built from the password and timestamp, and posts to the session's now-playing or submission URL.
 * Failed submissions are queued per user in HttpRuntime.Cache under "Scrobble" and resent after
 * the next successful post. The outcome is written as {"status": ...}.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

using CALRIBEX.Utility;

namespace CALRIBEX.DB.JSON
{
    public class Scrobble : BasePage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			var status = "OK";

			var mode = this.Request.QueryString["mode"];

			if (string.IsNullOrEmpty(mode))
			{
				status = "ModeNotSet";
				this.Response.Write("{\"status\":\"" + status + "\"}");
				// Response.End stops the request by throwing, so nothing after it runs.
				this.Response.End();
			}

			var id = Int32.Parse(this.Request.QueryString["id"]);
			var ts = this.Request.QueryString["ts"];
			// The general Request indexer lets tp come from the query string or a posted form
			// field.
			var tp = this.Request["tp"];

			// Load LastFM Login
			string username = this.LastFmUser;
			string password = this.LastFmPassword;

			// Load Track
			string artist = "";
			string title = "";
			string album = "";
			string length = "";
			string tracknumber = "";
			string source = "P";
			double limit = 0.50;

			using (var svr = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				using (var reader = svr.GetDataReader("SELECT tblTrack.TrackName, tblTrack.TrackDuration, tblTrack.TrackNumber, tblAlbum.AlbumName, tblArtist.ArtistName " +
													  "FROM tblTrack " +
													  "INNER JOIN tblAlbum ON tblAlbum.AlbumId = tblTrack.AlbumId " +
													  "INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId " +
													  "WHERE tblTrack.TrackId = " + id.ToString()))
				{
					if (reader.Read())
					{
						// Names are URL-encoded once here because they go straight into the query
						// strings posted later.
						artist = this.Server.UrlEncode(reader["ArtistName"].ToString());
						title = this.Server.UrlEncode(reader["TrackName"].ToString());
						album = this.Server.UrlEncode(reader["AlbumName"].ToString());
						length = reader["TrackDuration"].ToString();
						tracknumber = reader["TrackNumber"].ToString();
					}
					else
					{
						status = "TrackNotFound";
						this.Response.Write("{\"status\":\"" + status + "\"}");
						this.Response.End();
					}
				}
			}

			// Initialize	
			this.Response.ContentType = "text/plain";

			// A length of 0 or less skips the playtime check.
			if (mode == "submit" && Int32.Parse(length) > 0)
			{
				// Check playtime on "submit"
				int psecs = Convert.ToInt32((Convert.ToDouble(length) * limit));

				// Rejects tracks shorter than 30 seconds, and plays under 240 seconds that are
				// also under half the length. For a length of 300, psecs is 150, so tp 120 is
				// rejected and tp 200 passes.
				if (Int32.Parse(length) < 30 || (Int32.Parse(tp) < 240 && Int32.Parse(tp) < psecs))
				{
					status = "PlaytimeError";
					this.Response.Write("{\"status\":\"" + status + "\"}");
					this.Response.End();
				}
			}

			string domain = "http://post.audioscrobbler.com/";

			// Connect
			string[] values = new string[0];
			string response = "";
			long ns = GetEpochTime();

			ASCIIEncoding ascii = new ASCIIEncoding();
			MD5 md5 = MD5.Create();

			// The token is the lowercase hex MD5 of the lowercase hex MD5 of the password, with
			// the timestamp appended.
			var pwhash = HexEncoding.ToString(md5.ComputeHash(ascii.GetBytes(password)));
			var pwhash2 = pwhash.ToLower() + ns.ToString();
			var pwhash3 = HexEncoding.ToString(md5.ComputeHash(ascii.GetBytes(pwhash2)));
			pwhash3 = pwhash3.ToLower();

			System.Net.WebClient c = new WebClient();
			c.Encoding = System.Text.Encoding.UTF8;

			try
			{
				// Any handshake error, not only a timeout, is reported as TIMEOUT.
				response = c.DownloadString(domain + "?hs=true&p=1.2&c=tst&v=1.0&u=" + username + "&t=" + ns.ToString() + "&a=" + pwhash3);
				values = response.Split('\n');
				// The handshake reply is line-based: status first, then session id, now-playing
				// URL and submission URL, read in the OK case.
				status = values[0];
			}
			catch
			{
				status = "TIMEOUT";
			}

			var ss = "";
			var nurl = "";
			var surl = "";
			var sm = "";

			switch (status)
			{
				case("OK"):

					ss = values[1];
					nurl = values[2];
					surl = values[3];

					if(mode == "nowplaying")
					{
						try
						{
							response = c.UploadString(nurl + "?s=" + ss + "&a=" + artist + "&t=" + title + "&b=" + album + "&l=" + length + "&n=" + tracknumber, "POST", "");
						}
						catch
						{
							status = "TIMEOUT";
						}
					}
					else if (mode == "submit")
					{
						// sm is kept apart from the session id so that a failed submission can be
						// queued and replayed later with a new session.
						sm = "&a[0]=" + artist + "&t[0]=" + title + "&i[0]=" + ts + "&o[0]=" + source + "&l[0]=" + length + "&b[0]=" + album + "&n[0]=" + tracknumber + "&m[0]=&r[0]=";

						try
						{
							response = c.UploadString(surl + "?s=" + ss + sm, "POST", "");
						}
						catch
						{
							status = "TIMEOUT";
						}
					}

					// The status is taken from the post's reply only when the post itself did not
					// fail.
					if (status == "OK")
					{
						values = response.Split('\n');
						status = values[0];
					}

					switch (status)
					{
						case ("OK"):

							// On success, queued submissions for this user are replayed. Those
							// that still fail stay queued, and the user's entry is removed once
							// none remain.
							if (HttpRuntime.Cache["Scrobble"] == null)
							{
								break;
							}

							List<string> failedScrobbles = new List<string>();
							var scrobbleData = (Dictionary<int, List<string>>)HttpRuntime.Cache["Scrobble"];

							if (scrobbleData.ContainsKey(this.UserId))
							{
								var scrobbleList = scrobbleData[this.UserId];

								foreach (var scrobble in scrobbleList)
								{
									try
									{
										response = c.UploadString(surl + "?s=" + ss + scrobble, "POST", "");
									}
									catch
									{
										// A failed post counts as a failed resend.
										response = "";
									}

									values = response.Split('\n');

									if (values[0] != "OK")
									{
										failedScrobbles.Add(scrobble);
									}
								}

								if (failedScrobbles.Count == 0)
								{
									scrobbleData.Remove(this.UserId);
								}
								else
								{
									scrobbleData[this.UserId] = failedScrobbles;
								}

								HttpRuntime.Cache.Insert("Scrobble", scrobbleData);
							}

							break;

						default:

							// Only submissions are queued; a failed now-playing update is dropped.
							if (mode == "submit")
							{
								Dictionary<int, List<string>> cachedScrobbles = null;

								if (HttpRuntime.Cache["Scrobble"] != null)
								{
									cachedScrobbles = (Dictionary<int, List<string>>)HttpRuntime.Cache["Scrobble"];
								}
								else
								{
									cachedScrobbles = new Dictionary<int, List<string>>();
								}

								if (cachedScrobbles.ContainsKey(this.UserId))
								{
									cachedScrobbles[this.UserId].Add(sm);
								}
								else
								{
									cachedScrobbles.Add(this.UserId, new List<string>(new string[] { sm }));
								}

								HttpRuntime.Cache.Insert("Scrobble", cachedScrobbles);
							}

							break;
					}

					break;

				case("BADTIME"):
					status = "BADTIME";
					break;

				case("BADAUTH"):
					status = "BADAUTH";
					break;
			}

			c.Dispose();

			this.Response.Write("{\"status\":\"" + status + "\"}");
		}

		/// <summary>
		/// Returns seconds since the Unix epoch, built from the TimeSpan's parts. For example, 1
		/// day, 2 h, 3 min and 4 s gives ((1×24+2)×60+3)×60+4 = 93784.
		/// </summary>
		public long GetEpochTime()
		{
			var d1 = DateTime.Now.ToUniversalTime();
			var d2 = Convert.ToDateTime("1/1/1970 00:00:00");

			var ts = d1.Subtract(d2);

			return ((ts.Days * 24 + ts.Hours) * 60 + ts.Minutes) * 60 + ts.Seconds;
		}
	}
}
