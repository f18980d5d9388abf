/*
 * Answers a query-string request with a JSON text listing tracks or one album read from the SQLite
 * database. The t value picks the query shape, id is normalized by ToIdList into a comma-separated
 * list of integers, and r sets a minimum track rating for the artist and album track lists. Each
 * case appends zero or more objects to a StringBuilder that already holds the opening of a result
 * array and then trims its own trailing comma, and the shared tail closes the array before the
 * text is written. JsonFix escapes each text column placed inside quotes.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using Mono.Data.Sqlite;
using CALRIBEX.Abstraction;

namespace CALRIBEX.DB.JSON {
	public class Load : System.Web.UI.Page {
		
		/// <summary>
		/// The response is built in one pass; when t matches no case, no query runs and the reply
		/// is an empty result array, {"result":[]}.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e) {
			string lookup = Request.QueryString["t"];
			// A null or empty id passes through unchanged; any other value is rewritten as plain
			// integers, so a non-numeric entry makes Int32.Parse throw before any query runs.
			string paramvalue = ToIdList(Request.QueryString["id"]);

			// Specifies the minimum rating.
			int rating = Request.QueryString["r"] != null ? Int32.Parse(Request.QueryString["r"]) : -1;

			// This opening and the closing at the end wrap whatever objects a case appends; the
			// album case nests its own tracks array inside this one.
			StringBuilder sb = new StringBuilder("{\"result\":[");
			string sqlText = null;
			// The data access object is disposed when the switch ends, after each reader it handed
			// out has already been disposed.
			using (CALRIBEX.DB.Access.SqliteServer dac = new CALRIBEX.DB.Access.SqliteServer("Default",true)) {
				switch (lookup) {
					case "track":
						sqlText = "SELECT tblTrack.TrackId, tblTrack.AlbumId, "
							 + "tblTrack.ArtistId, tblTrack.TrackName, tblTrack.TrackArtist, "
							 + "tblArtist.ArtistName FROM tblTrack "
							 + "INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId "
							 + "WHERE tblTrack.TrackId = " + paramvalue 
							 + " ORDER BY tblTrack.TrackNumber, tblTrack.TrackId ASC";
						using (SqliteDataReader reader = dac.GetDataReader(sqlText)) {
							// Only the first row is emitted, so the result holds at most one track
							// even if several rows match.
							if (reader.Read()) {
								sb.Append("{\"id\":" + reader["TrackId"] + ",");
								sb.Append("\"name\":\"" + JsonFix(reader["TrackName"].ToString()) + "\",");
								sb.Append("\"albumId\":" + reader["AlbumId"] + ",");
								sb.Append("\"artistId\":" + reader["ArtistId"] + ",");
								sb.Append("\"artistName\":\"" + JsonFix(reader["ArtistName"].ToString()) + "\",");
								sb.Append("\"trackArtist\":\"" + JsonFix(reader["TrackArtist"].ToString()) + "\"}");
							}
						}
						break;
					case "tracks":
						sqlText = "SELECT tblTrack.TrackId, tblTrack.AlbumId, "
							 + "tblTrack.ArtistId, tblTrack.TrackName, tblTrack.TrackArtist, "
							 + "tblArtist.ArtistName FROM tblTrack "
							 + "INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId "
							 + "WHERE tblTrack.TrackId IN (" + paramvalue + ") "
							 + "ORDER BY tblTrack.TrackNumber, tblTrack.TrackId ASC";
						using (SqliteDataReader reader = dac.GetDataReader(sqlText)) {
							while (reader.Read()) {
								sb.Append("{id:" + reader["TrackId"] + ",");
								sb.Append("name:\"" + JsonFix(reader["TrackName"].ToString()) + "\",");
								sb.Append("albumId:" + reader["AlbumId"] + ",");
								sb.Append("artistId:" + reader["ArtistId"] + ",");
								sb.Append("artistName:\"" + JsonFix(reader["ArtistName"].ToString()) + "\",");
								sb.Append("trackArtist:\"" + JsonFix(reader["TrackArtist"].ToString()) + "\"},");
							}
						}
						// With no rows the last character is still the opening bracket, so this
						// check leaves it alone; otherwise it removes the comma after the final
						// object.
						if (sb[sb.Length - 1] == ',') {
							sb.Remove(sb.Length - 1, 1);
						}
						break;
					case "artisttracks":
						sqlText = "SELECT tblTrack.TrackId, tblTrack.AlbumId, "
							 + "tblTrack.ArtistId, tblTrack.TrackName, tblTrack.TrackArtist, "
							 + "tblArtist.ArtistName FROM tblTrack "
							 + "INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId "
							 + "WHERE tblTrack.ArtistId = {0} AND tblTrack.TrackRating >= {1} "
							 + "ORDER BY tblTrack.TrackNumber, tblTrack.TrackId ASC";

						// Set on every appended object, so the trailing comma is removed only when
						// one was written.
						bool hadTrack = false;
						// Passes the id list and the rating along with query text that holds {0}
						// and {1}; when r was absent the rating floor is -1.
						using (SqliteDataReader reader = dac.GetDataReader(sqlText,paramvalue,rating)) {
							while (reader.Read()) {
								sb.Append("{\"id\":" + reader["TrackId"] + ",");
								sb.Append("\"name\":\"" + JsonFix(reader["TrackName"].ToString()) + "\",");
								sb.Append("\"albumId\":" + reader["AlbumId"] + ",");
								sb.Append("\"artistId\":" + reader["ArtistId"] + ",");
								sb.Append("\"artistName\":\"" + JsonFix(reader["ArtistName"].ToString()) + "\",");
								sb.Append("\"trackArtist\":\"" + JsonFix(reader["TrackArtist"].ToString()) + "\"},");
								hadTrack = true;
							}
							if (hadTrack) {
								sb.Remove(sb.Length - 1, 1);
							}
						}
						break;
					case "artist":
						sqlText = "SELECT tblTrack.TrackId, tblTrack.AlbumId, "
							 + "tblTrack.ArtistId, tblTrack.TrackName, tblTrack.TrackArtist, "
							 + "tblArtist.ArtistName FROM tblTrack "
							 + "INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId "
							 + "WHERE tblTrack.ArtistId = " + paramvalue
							 + " ORDER BY tblTrack.TrackNumber, tblTrack.TrackId ASC";
						using (SqliteDataReader reader = dac.GetDataReader(sqlText)) {
							// Returns only the artist's first track in the order of TrackNumber
							// and then TrackId.
							if (reader.Read()) {
								sb.Append("{\"id\":" + reader["TrackId"] + ",");
								sb.Append("\"name\":\"" + JsonFix(reader["TrackName"].ToString()) + "\",");
								sb.Append("\"albumId\":" + reader["AlbumId"] + ",");
								sb.Append("\"artistId\":" + reader["ArtistId"] + ",");
								sb.Append("\"artistName\":\"" + JsonFix(reader["ArtistName"].ToString()) + "\",");
								sb.Append("\"trackArtist\":\"" + JsonFix(reader["TrackArtist"].ToString()) + "\"}");
							}
						}
						break;
					case "albumtracks":
						sqlText = "SELECT tblTrack.TrackId, tblTrack.AlbumId, "
							 + "tblTrack.ArtistId, tblTrack.TrackName, tblTrack.TrackArtist, "
							 + "tblArtist.ArtistName FROM tblTrack "
							 + "INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId "
							 + "WHERE tblTrack.AlbumId = {0} AND tblTrack.TrackRating >= {1} "
							 + "ORDER BY tblTrack.TrackNumber, tblTrack.TrackId ASC";

						// Switch sections share one scope, so this reuses the flag declared in the
						// artisttracks case and must reset it here.
						hadTrack = false;
						using (SqliteDataReader reader = dac.GetDataReader(sqlText,paramvalue,rating)) {
							while (reader.Read()) {
								sb.Append("{\"id\":" + reader["TrackId"] + ",");
								sb.Append("\"name\":\"" + JsonFix(reader["TrackName"].ToString()) + "\",");
								sb.Append("\"albumId\":" + reader["AlbumId"] + ",");
								sb.Append("\"artistId\":" + reader["ArtistId"] + ",");
								sb.Append("\"artistName\":\"" + JsonFix(reader["ArtistName"].ToString()) + "\",");
								sb.Append("\"trackArtist\":\"" + JsonFix(reader["TrackArtist"].ToString()) + "\"},");
								hadTrack = true;
							}
							if (hadTrack) {
								sb.Remove(sb.Length - 1, 1);
							}
						}
						break;
					case "album":
						// Joins album, tracks and the album's artist, so every row repeats the
						// album fields and differs only in its track columns.
						sqlText = "SELECT tblAlbum.AlbumId, tblAlbum.AlbumName, tblAlbum.AlbumReleaseYear, tblAlbum.AlbumHasCover, "
							 + "tblTrack.TrackId, tblTrack.TrackNumber, tblTrack.TrackName, tblTrack.TrackArtist, tblTrack.TrackDuration, "
							 + "tblArtist.ArtistName, tblArtist.ArtistId, tblArtist.ArtistGenre "
							 + "FROM tblAlbum INNER JOIN tblTrack ON tblAlbum.AlbumId = tblTrack.AlbumId "
							 + "INNER JOIN tblArtist ON tblAlbum.ArtistId = tblArtist.ArtistId "
							 + "WHERE tblAlbum.AlbumId = " + paramvalue
							 + " ORDER BY tblTrack.TrackNumber, tblTrack.TrackId ASC";

						using (SqliteDataReader reader = dac.GetDataReader(sqlText)) {
							int i = 0;
							while (reader.Read()) {
								// The first row opens the album object with its fields and the
								// tracks array; later rows only add track objects.
								if (i == 0) {
									sb.Append("{\"name\":\"" + JsonFix(reader["AlbumName"].ToString()) + "\",");
									sb.Append("\"id\":" + reader["AlbumId"] + ",");
									// A stored 1 becomes true; any other value becomes false.
									sb.Append("\"hasCover\":" + (Convert.ToInt32(reader["AlbumHasCover"]) == 1 ? "true" : "false") + ",");
									sb.Append("\"artistName\":\"" + JsonFix(reader["ArtistName"].ToString()) + "\",");
									sb.Append("\"artistId\":" + reader["ArtistId"] + ",");
									sb.Append("\"releaseYear\":" + reader["AlbumReleaseYear"] + ",");
									sb.Append("\"genre\":\"" + JsonFix(reader["ArtistGenre"].ToString()) + "\",");
									sb.Append("\"tracks\":[");
									sb.Append("{\"trackId\":" + reader["TrackId"] + ",");
									sb.Append("\"trackName\":\"" + JsonFix(reader["TrackName"].ToString()) + "\",");
									sb.Append("\"trackArtist\":\"" + JsonFix(reader["TrackArtist"].ToString()) + "\",");
									sb.Append("\"trackNumber\":" + reader["TrackNumber"] + ",");
									sb.Append("\"trackDuration\":" + reader["TrackDuration"] + "},");
								} else {
									sb.Append("{\"trackId\":" + reader["TrackId"] + ",");
									sb.Append("\"trackName\":\"" + JsonFix(reader["TrackName"].ToString()) + "\",");
									sb.Append("\"trackArtist\":\"" + JsonFix(reader["TrackArtist"].ToString()) + "\",");
									sb.Append("\"trackNumber\":" + reader["TrackNumber"] + ",");
									sb.Append("\"trackDuration\":" + reader["TrackDuration"] + "},");
								}
								i++;
							}
							// When rows came back, the last comma goes and both the tracks array
							// and the album object are closed, so an album of two tracks yields
							// {"result":[{"name":...,"tracks":[{...},{...}]}]}; with no rows
							// nothing is added here.
							if (i > 0) {
								sb.Remove(sb.Length - 1, 1);
								sb.Append("]}");
							}
						}
						break;
					case "directory":
						// d is a directory path used as a GLOB prefix; the id values here are not
						// track ids but zero-based positions of rows in the GLOB result ordered by
						// TrackFile.
						string filepath = Request.QueryString["d"];
						string[] arrDir = paramvalue.Split(',');
						int[] trackIdsFound = new int[arrDir.Length];
						for (int i = 0; i < arrDir.Length; i++) {
							// Array.BinarySearch below needs this array in ascending order, so the
							// positions must arrive sorted.
							trackIdsFound[i] = Int32.Parse(arrDir[i]);
						}
						sqlText = "SELECT tblTrack.TrackId, tblTrack.AlbumId, "
							 + "tblTrack.ArtistId, tblTrack.TrackName, tblTrack.TrackArtist, tblTrack.TrackFile, "
							 + "tblArtist.ArtistName "
							 + "FROM tblTrack INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId "
							 + "WHERE tblTrack.TrackFile GLOB '{0}*' ORDER BY tblTrack.TrackFile ASC";
						int trackCount = 0;
						using (SqliteDataReader reader = dac.GetDataReader(sqlText,filepath)) {
							// Counts every row read, matching or not, so positions refer to the
							// full GLOB result.
							int ix = 0;
							while (reader.Read()) {
								// Now we need to look for that relative path and aquire the info..
								string trackpath = reader["TrackFile"].ToString();
								// Cuts off the file name after the last separator, leaving the
								// file's directory.
								trackpath = trackpath.Substring(0, trackpath.LastIndexOf(Path.DirectorySeparatorChar));
								string trackpathclean = trackpath.TrimEnd(Path.DirectorySeparatorChar);
								string filepathclean = filepath.TrimEnd(Path.DirectorySeparatorChar);
								// The GLOB prefix also matches files in subdirectories; this test
								// keeps only files directly inside d, with trailing separators
								// ignored on both sides, so d = Music/A matches Music/A/x.mp3 but
								// not Music/A/B/y.mp3, whose row still advances ix.
								if (trackpathclean == filepathclean && Array.BinarySearch(trackIdsFound, ix) >= 0) {
									sb.Append("{id:" + reader["TrackId"] + ",");
									sb.Append("name:\"" + JsonFix(reader["TrackName"].ToString()) + "\",");
									sb.Append("albumId:" + reader["AlbumId"] + ",");
									sb.Append("artistId:" + reader["ArtistId"] + ",");
									sb.Append("artistName:\"" + JsonFix(reader["ArtistName"].ToString()) + "\",");
									sb.Append("trackArtist:\"" + JsonFix(reader["TrackArtist"].ToString()) + "\"},");
									trackCount++;
								}
								// Stops reading once as many tracks were emitted as positions were
								// requested.
								if (trackIdsFound.Length == trackCount) {
									break;
								}
								ix++;
							}
						}
						if (trackCount > 0) {
							sb.Remove(sb.Length - 1, 1);
						}
						break;
				}
			}
			sb.Append("]}");
			Response.ContentType = "text/plain";
			Response.Write(sb.ToString());
		}

		/// <summary>
		/// Example: " 3, 07,12" becomes "3,7,12", since each entry is trimmed and reparsed,
		/// dropping spaces and leading zeros.
		/// </summary>
		private string ToIdList(string value) {
			if (String.IsNullOrEmpty(value)) {
				return value;
			}
			string[] ids = value.Split(',');
			for (int i = 0; i < ids.Length; i++) {
				ids[i] = Int32.Parse(ids[i].Trim()).ToString();
			}
			return String.Join(",", ids);
		}

		/// <summary>
		/// Null becomes an empty string; other text is escaped for use inside a double-quoted
		/// JavaScript string without adding the quotes, which the callers write themselves.
		/// </summary>
		private string JsonFix(string str) {
			if (str == null) {
				return "";
			}
			return HttpUtility.JavaScriptStringEncode(str);
		}
	}
}
