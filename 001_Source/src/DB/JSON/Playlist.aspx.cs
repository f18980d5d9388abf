/*
 * Handles playlist requests chosen by the "a" value: save, get, load and delete work on the user's
 * own playlists, while sharedload and sharedpoll read and change a common shared queue. Each
 * branch opens its own SqliteServer, appends its reply to one StringBuilder, and the text is
 * written as text/plain at the end; an unknown or missing action gives an empty body. The per-user
 * actions filter on UserId, and the load and shared queries keep only tracks whose ShareId is in
 * EnabledShares when that is set. The four per-user actions reply in double-quoted JSON, the two
 * shared ones in single-quoted JavaScript literals.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mono.Data.Sqlite;

namespace CALRIBEX.DB.JSON
{
    public partial class Playlist : CALRIBEX.BasePage
    {
		protected void Page_Load(object sender, System.EventArgs e)
        {
            // Request["a"] looks the key up across the request's collections, not only the query
            // string.
            string act = Request["a"];
            // A missing id becomes 0; a non-numeric one makes int.Parse throw before any branch
            // runs.
            int id = (Request.QueryString["id"] != null) ? int.Parse(Request.QueryString["id"]) : 0;
            // i is reused: the loop index in save, and in the other branches a row count that
            // decides whether a trailing comma must be removed.
            int i = 0;

            System.Text.StringBuilder data = new System.Text.StringBuilder();

            switch (act)
            {
                case "save":
                    string name = Request.QueryString["n"];
                    bool shared = Convert.ToBoolean(Request.QueryString["s"]);
                    string ids = Request.QueryString["tid"];
                    using (CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default"))
                    {
                        // a list that is not the user's own is saved as a new one
                        id = server.Execute("SELECT PlaylistId FROM tblPlaylist WHERE PlaylistId = {0} AND UserId = {1}", id, this.UserId);
                        // The code treats 0 as no owned row, then inserts a new playlist and takes
                        // its id from last_insert_rowid().
                        if (id == 0)
                        {
                            id = server.Execute("INSERT INTO tblPlaylist(UserId, PlaylistName, PlaylistShared) VALUES({0}, '{1}', {2});SELECT last_insert_rowid()", this.UserId, (name ?? ""), shared);
                        }
                        // Existing tracks are cleared first so a save replaces the whole track
                        // list instead of adding to it.
                        server.Execute("DELETE FROM tblPlaylistTrack WHERE PlaylistId = {0}", id);
                        System.Text.StringBuilder sb = new System.Text.StringBuilder("BEGIN TRANSACTION;");
                        // Empty entries are dropped, so "5,,7" yields two inserts; a null "tid"
                        // makes Split throw, and a non-numeric entry makes Convert.ToInt32 throw
                        // after the delete above has run.
                        string[] trackIds = ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        for (i = 0; i < trackIds.Length; i++)
                        {
                            sb.Append(string.Format("INSERT INTO tblPlaylistTrack(PlaylistId, TrackId) VALUES({0}, {1});", id, Convert.ToInt32(trackIds[i])));
                        }
                        sb.Append("COMMIT TRANSACTION;");
                        // All inserts go to the database in one Execute call wrapped in a single
                        // transaction.
                        server.Execute(sb.ToString());
                    }
                    // Returning the id lets the client learn which playlist was written, whether
                    // it already existed or was just created.
                    data.Append("{\"id\":" + id + "}");
                    break;
                case "get":
                    data.Append("{\"result\":[");
                    using (CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default"))
                    {
                        using (SqliteDataReader reader = server.GetDataReader("SELECT PlaylistId, PlaylistName, PlaylistShared FROM tblPlaylist WHERE UserId = {0} ORDER BY PlaylistShared ASC, PlaylistName ASC", this.UserId))
                        {
                            while (reader.Read())
                            {
                                // PlaylistShared is turned into a JSON boolean by comparing with 1
                                // and lowercasing "True" or "False"; names pass through
                                // JavaScriptStringEncode.
                                data.Append("{\"id\":" + reader["PlaylistId"].ToString() + ", \"name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(reader["PlaylistName"].ToString()) + "\", \"shared\":" + (Convert.ToInt32(reader["PlaylistShared"]) == 1).ToString().ToLower() + "},");
                                i++;
                            }
                        }
                    }
                    // i is 0 here only when no rows were read, so the comma after the last object
                    // is removed only when one exists.
                    if (i > 0) data.Remove(data.Length - 1, 1);
                    data.Append("]}");
                    break;
                case "load":
                    data.Append("{\"result\":[");
                    using (CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default"))
                    {
                        // The inner joins on album and artist go through tblTrack's columns, so
                        // playlist entries without a matching track row drop out despite the left
                        // join; id is an int parsed above and is concatenated as a number.
                        string sql = @"SELECT tblPlaylistTrack.TrackId, tblTrack.TrackName,
										tblAlbum.AlbumId, 
										tblArtist.ArtistId, tblArtist.ArtistName 
										FROM tblPlaylistTrack 
										LEFT JOIN tblTrack ON tblTrack.TrackId = tblPlaylistTrack.TrackId
										INNER JOIN tblAlbum ON tblAlbum.AlbumId = tblTrack.AlbumId 
										INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId
										WHERE tblPlaylistTrack.PlaylistId = " + id;

						// EnabledShares is inserted as the IN list text; when it is null, tracks
						// from every share are returned.
						if (this.EnabledShares != null)
							sql += " AND tblTrack.ShareId IN (" + this.EnabledShares + ")";

                        using (SqliteDataReader reader = server.GetDataReader(sql))
                        {
                            while (reader.Read())
                            {
                                data.Append("{\"id\":" + reader["TrackId"].ToString() + ",\"name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(reader["TrackName"].ToString()) + "\", \"albumId\":" + reader["AlbumId"].ToString() + ", \"artistId\":" + reader["ArtistId"].ToString() + ", \"artistName\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(reader["ArtistName"].ToString()) + "\"},");
                            }
                        }
                    }
                    // Here the last character is checked instead of a count: with no rows it is
                    // "[", so nothing is removed.
                    if (data[data.Length - 1] == ',') data.Remove(data.Length - 1, 1);
                    data.Append("]}");
                    break;
                case "delete":
                    using (CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default"))
                    {
                        server.Execute("DELETE FROM tblPlaylist WHERE PlaylistId = {0} AND UserId = {1}", id, this.UserId);
                        // Tracks are removed only when the playlist row is gone, so a delete aimed
                        // at another user's playlist leaves both its row and its tracks in place.
                        server.Execute("DELETE FROM tblPlaylistTrack WHERE PlaylistId = {0} AND PlaylistId NOT IN (SELECT PlaylistId FROM tblPlaylist)", id);
                    }
                    data.Append("{\"status\":\"OK\"}");
                    break;
                case "sharedload":
                    i = 0;
                    data.Append("[");
                    using (CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default"))
                    {
						string sql = @"SELECT tblPlaylistShared.UserName, tblPlaylistShared.TrackId, tblPlaylistShared.TrackName, tblPlaylistShared.AlbumId, tblPlaylistShared.ArtistId, tblPlaylistShared.ArtistName FROM tblPlaylistShared";
						
						// The join on tblTrack is added only when filtering by share, since
						// ShareId lives on that table.
						if (this.EnabledShares != null)
							sql += @" INNER JOIN tblTrack ON tblPlaylistShared.TrackId = tblTrack.TrackId
									WHERE tblTrack.ShareId IN (" + this.EnabledShares + ")";

                        using (SqliteDataReader reader = server.GetDataReader(sql))
                        {
                            while (reader.Read())
                            {
                                // Backslashes are doubled before quotes are escaped; in the
                                // reverse order the backslash added for a quote would itself be
                                // doubled and end the string early. For example, O'Brien becomes
                                // O\'Brien.
                                data.Append(string.Format("{{user:'{0}',id:{1},name:'{2}',albumId:{3},artistId:{4},artistName:'{5}'}},",
                                    reader["UserName"].ToString().Replace("\\", "\\\\").Replace("'", "\\'"), reader["TrackId"].ToString(), reader["TrackName"].ToString().Replace("\\", "\\\\").Replace("'", "\\'"), reader["AlbumId"].ToString(), reader["ArtistId"].ToString(), reader["ArtistName"].ToString().Replace("\\", "\\\\").Replace("'", "\\'")));
                                i++;
                            }
                        }
                    }
                    if (i > 0) data.Remove(data.Length - 1, 1);
                    data.Append("]");
                    break;
                case "sharedpoll":
                    // q carries '#'-separated commands whose fields are split on '|', such as
                    // "New|12|Song|3|4|Band#Removed|9".
                    string q = Request["q"];

                    StringBuilder sharedupdate = new StringBuilder("BEGIN TRANSACTION;");
                    string servermode = System.Configuration.ConfigurationManager.AppSettings["SharedRemoveTrack"];
                    // In "Time" mode, entries older than SharedRemoveTrackTime minutes are removed
                    // first; with 30 at 12:45 UTC the cutoff is that day's 12:15, compared with
                    // DateAdded as text. A missing or non-numeric time setting makes double.Parse
                    // throw.
                    if (servermode == "Time")
                    {
                        double time = double.Parse(System.Configuration.ConfigurationManager.AppSettings["SharedRemoveTrackTime"]);
                        DateTime oldtime = DateTime.UtcNow.AddMinutes(-time);
                        sharedupdate.Append(string.Format("DELETE FROM tblPlaylistShared WHERE DateAdded < '{0}';", oldtime.ToString("yyyy-MM-dd HH:mm")));
                    }

                    data.Append("{");
                    if (!string.IsNullOrEmpty(q))
                    {
                        foreach (string command in q.Split('#'))
                        {
                            string[] commandarr = command.Split('|');
                            // Commands other than New and Removed are ignored; a New command with
                            // fewer than six fields throws. Single quotes are doubled for SQL and
                            // the user name comes from the logged-in identity.
                            if (commandarr[0] == "New")
                            {
                                sharedupdate.Append(string.Format("INSERT INTO tblPlaylistShared(UserName,TrackId,TrackName,AlbumId,ArtistId,ArtistName) VALUES('{0}',{1},'{2}',{3},{4},'{5}');", (this.User.Identity.Name ?? "").Replace("'", "''"), Convert.ToInt32(commandarr[1]), commandarr[2].Replace("'", "''"), Convert.ToInt32(commandarr[3]), Convert.ToInt32(commandarr[4]), commandarr[5].Replace("'", "''")));
                            }
                            else if (commandarr[0] == "Removed")
                            {
                                // Removes every queued entry for that track, whoever added it.
                                sharedupdate.Append(string.Format("DELETE FROM tblPlaylistShared WHERE TrackId = {0};", Convert.ToInt32(commandarr[1])));
                            }
                        }
                    }
                    // The expiry, inserts and removals all run in one transaction, and the queue
                    // is then read on the same connection so the reply already reflects them.
                    sharedupdate.Append("COMMIT TRANSACTION;");

                    using (CALRIBEX.DB.Access.SqliteServer srv = new CALRIBEX.DB.Access.SqliteServer("Default"))
                    {
                        srv.Execute(sharedupdate.ToString());

						string sql = @"SELECT tblPlaylistShared.UserName, tblPlaylistShared.TrackId, tblPlaylistShared.TrackName, tblPlaylistShared.AlbumId, tblPlaylistShared.ArtistId, tblPlaylistShared.ArtistName FROM tblPlaylistShared";
						
						if (this.EnabledShares != null)
							sql += @" INNER JOIN tblTrack ON tblPlaylistShared.TrackId = tblTrack.TrackId
									WHERE tblTrack.ShareId IN (" + this.EnabledShares + ")";
						
						i = 0;
                        // The reply has the shape {Queue:[...]}, with the queue array as the only
                        // key.
                        data.Append("Queue:[");
						
                        using (SqliteDataReader reader = srv.GetDataReader(sql))
                        {
                            while (reader.Read())
                            {
                                data.Append(string.Format("{{user:'{0}',id:{1},name:'{2}',albumId:{3},artistId:{4},artistName:'{5}'}},",
                                    reader["UserName"].ToString().Replace("\\", "\\\\").Replace("'", "\\'"), reader["TrackId"].ToString(), reader["TrackName"].ToString().Replace("\\", "\\\\").Replace("'", "\\'"), reader["AlbumId"].ToString(), reader["ArtistId"].ToString(), reader["ArtistName"].ToString().Replace("\\", "\\\\").Replace("'", "\\'")));
                                i++;
                            }
                        }
                        if (i > 0) data.Remove(data.Length - 1, 1);
                        data.Append("]}");
                    }
                    break;
            }
            Response.ContentType = "text/plain";
            Response.Write(data.ToString());
        }
	}
}
