/*
 * Answers a name search with text shaped as a JSON object holding artists, albums and tracks
 * arrays, each entry a Name and an Id string, for rows whose name contains the q parameter. One
 * batch of three SELECTs is read through a single data reader, and NextResult steps from artists
 * to albums to tracks.
 */
using System;
using System.Text;
using Mono.Data.Sqlite;

namespace CALRIBEX.DB.JSON
{
	public class Search : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			string query = Request.QueryString["q"];
			// Single quotes are doubled so the term stays inside the SQL string literal: o'neil
			// becomes o''neil; a missing q becomes an empty term that matches every row.
			query = (query ?? "").Replace("'", "''");
			string order = Request.QueryString["o"];
			StringBuilder sb = new StringBuilder("{");

			using(CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				using(SqliteDataReader dr = db.GetDataReader(
					"SELECT ArtistId, ArtistName FROM tblArtist WHERE ArtistName LIKE '%" + query + "%';" +
					"SELECT AlbumId, AlbumName FROM tblAlbum WHERE AlbumName LIKE '%" + query + "%';" +
					"SELECT TrackId, TrackName FROM tblTrack WHERE TrackName LIKE '%" + query + "%'"
					))
				{
					int artistCounter = 0;
					int albumCounter = 0;
					int trackCounter = 0;

					sb.Append("\"artists\":[");
					while(dr.Read())
					{
						sb.Append("{");
						sb.Append("\"Name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(dr["ArtistName"].ToString()) + "\",");
						sb.Append("\"Id\":\"" + dr["ArtistId"].ToString() + "\"");
						sb.Append("},");
						artistCounter++;
					}
					if(artistCounter > 0)
					{
						// Drops the trailing comma after the last entry; an empty set leaves [].
						sb.Remove(sb.Length - 1, 1);
					}
					sb.Append("],");

					// A section whose result set is absent is left out of the object entirely.
					if(dr.NextResult())
					{
						sb.Append("\"albums\":[");
						while(dr.Read())
						{
							sb.Append("{");
							sb.Append("\"Name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(dr["AlbumName"].ToString()) + "\",");
							sb.Append("\"Id\":\"" + dr["AlbumId"].ToString() + "\"");
							sb.Append("},");
							albumCounter++;
						}
						if(albumCounter > 0)
						{
							sb.Remove(sb.Length - 1, 1);
						}
						sb.Append("],");
					}

					if(dr.NextResult())
					{
						sb.Append("\"tracks\":[");
						while(dr.Read())
						{
							sb.Append("{");
							sb.Append("\"Name\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(dr["TrackName"].ToString()) + "\",");
							sb.Append("\"Id\":\"" + dr["TrackId"].ToString() + "\"");
							sb.Append("},");
							trackCounter++;
						}
						if(trackCounter > 0)
						{
							sb.Remove(sb.Length - 1, 1);
						}
						sb.Append("]");
					}
				}
			}

			sb.Append("}");

			Response.ContentType = "text/plain";
			Response.Write(sb.ToString());
		}
	}
}
