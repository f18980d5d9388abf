/*
 * Handles small track actions chosen by the a parameter and answers with a brace-wrapped text
 * body: counting a play, setting a rating, looking up a track's name and share, or disabling the
 * track. The id parameter becomes trackId, 0 when it is not a number; an unknown action gets {}.
 */
using System;
using System.Text;
using Mono.Data.Sqlite;
using System.Configuration;

namespace CALRIBEX.DB
{
	public class Update : BasePage
	{
        protected void Page_Load(object sender, EventArgs e)
		{
			string action = Request.QueryString["a"];
			string id = Request.QueryString["id"];
			int trackId;
			Int32.TryParse(id, out trackId);
			StringBuilder sb = new StringBuilder("{");

			switch(action)
			{
				case "trackplayed":
					int trackPlayed = Convert.ToInt32(Request["tp"]);
					using(CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						// If the track is not found the length stays 10000, so a play must exceed
						// 5000 seconds to count.
						int trackLength = 10000;
						using(SqliteDataReader dr = db.GetDataReader("SELECT TrackDuration FROM tblTrack WHERE TrackId = {0}", trackId))
						{
							if(dr.Read())
							{
								trackLength = Convert.ToInt32(dr["TrackDuration"]);
							}
						}

						//According to last.fm only count if 50% of song is played
						int secThreshold = Convert.ToInt32(Convert.ToDouble(trackLength) * .5);

						// Strictly more than half the duration counts: for a 240-second track the
						// threshold is 120, so tp 121 counts and 120 does not.
						if(trackPlayed > secThreshold)
						{
							db.Execute("UPDATE tblTrack SET TrackPlayCount = (TrackPlayCount + 1) WHERE TrackId = {0}", trackId);

							MOMDB.AddToHistory(this.UserId, Int32.Parse(id));

							// With SharedRemoveTrack set to Played, the played track leaves the
							// shared playlist and its id is reported in the body.
							if(ConfigurationManager.AppSettings["SharedRemoveTrack"] == "Played")
							{
								db.Execute("DELETE FROM tblPlaylistShared WHERE TrackId = {0}", trackId);
								sb.Append("Removed:" + id + ",");
							}

							sb.Append("\"status\":\"OK\"");
						}
						else
						{
							sb.Append("Removed:0,\"status\":\"NOTOK\"");
						}
					}
					break;
				case "rating":
					string rating = Request.QueryString["r"];
					int trackRating;
					// An unparseable r sets the rating to 0.
					Int32.TryParse(rating, out trackRating);
					using (CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						db.Execute("UPDATE tblTrack SET TrackRating = {0} WHERE TrackId = {1}", trackRating, trackId);
					}
					sb.Append("\"status\":\"OK\"");
					break;
				case "trackdisablecheck":
					using(CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						using(SqliteDataReader dr = server.GetDataReader("SELECT tblTrack.TrackName, tblShares.ShareName FROM tblTrack INNER JOIN tblShares ON tblTrack.ShareId = tblShares.ShareId WHERE tblTrack.TrackId = {0}", trackId))
						{
							if (dr.Read())
							{
								// Single quotes in names are backslash-escaped to fit the
								// single-quoted values; no matching row gives just {}.
								sb.Append("Track:'" + dr["TrackName"].ToString().Replace("'", "\\'") + "',Share:'" + dr["ShareName"].ToString().Replace("'", "\\'") + "'");
							}
						}
					}
					break;
				case "trackdisable":
					using(CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default", true))
					{
						server.Execute("UPDATE tblTrack SET TrackDisabled = 1 WHERE TrackId = {0}", trackId);
					}
					break;
			}
			sb.Append("}");

			Response.ContentType = "text/plain";
			Response.Write(sb.ToString());
		}
	}
}
