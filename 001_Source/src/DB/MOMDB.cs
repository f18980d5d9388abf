using System;
using System.Data;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Data.SqlClient;
using CALRIBEX.Abstraction;
using CALRIBEX.DB.Access;
using Mono.Data.Sqlite;

namespace CALRIBEX.DB
{
	/// <summary>
	/// Command library for querying the CALRIBEX database
	/// </summary>
	public class MOMDB
	{
		#region Public methods
		/// <summary>
		/// Creates every table, index and trigger. Statements have no IF NOT EXISTS, so this throws
		/// on a database that already has them.
		/// </summary>
		public static void CreateDB()
		{
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				//create artist table
				sql.Execute("CREATE TABLE tblArtist(" +
					"ArtistId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL," +					
					"ArtistName TEXT COLLATE NOCASE NOT NULL DEFAULT 'Unknown'," +
					"ArtistGenre TEXT COLLATE NOCASE NOT NULL DEFAULT 'Unknown'," +
					"ArtistDuration INTEGER DEFAULT ((0))," +
					"ArtistWiki TEXT," +
					"IsActive INTEGER NOT NULL DEFAULT ((1))" +
					")");
				// Artist names are unique regardless of case. GetArtists relies on this to keep
				// each artist's rows together when ordering by name.
				sql.Execute("CREATE UNIQUE INDEX [idxArtistName] ON [tblArtist] ([ArtistName] COLLATE NOCASE)");
				
				//create album base table and index
				sql.Execute("CREATE TABLE tblAlbum(" +
					"AlbumId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL," +
					"ArtistId INTEGER NOT NULL," +
					"AlbumName TEXT COLLATE NOCASE DEFAULT 'Unknown'," +
					"AlbumReleaseYear INTEGER NOT NULL DEFAULT ((1920))," +
					"AlbumHasCover INTEGER NOT NULL DEFAULT ((0))," +
					"AlbumDuration INTEGER DEFAULT ((0))," +
					"IsActive INTEGER NOT NULL DEFAULT ((1))" +
					")");				
				
				//create track table and indexes
				sql.Execute("CREATE TABLE tblTrack(" +
					"TrackId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL," +
					"ShareId INTEGER NOT NULL," +
					"ArtistId INTEGER NOT NULL," +
					"AlbumId INTEGER NOT NULL," +
					"TrackNumber INTEGER NOT NULL DEFAULT ((0))," +
					"TrackName TEXT COLLATE NOCASE DEFAULT 'Unknown'," +
					"TrackArtist TEXT COLLATE NOCASE DEFAULT ''," +
					"TrackFile TEXT NOT NULL," +
					"TrackDuration INTEGER NOT NULL DEFAULT ((0))," +
					"TrackRating INTEGER NOT NULL DEFAULT ((3))," +
					"TrackPlayCount INTEGER NOT NULL DEFAULT ((0))," +
					"TrackDateAdded DATETIME DEFAULT CURRENT_TIMESTAMP," +
					"TrackDisabled INTEGER NOT NULL DEFAULT((0))," +                                   
                    "TrackLyric TEXT COLLATE NOCASE" +
					");");
				sql.Execute("CREATE INDEX [idxTrackName] ON [tblTrack] ([TrackName] COLLATE NOCASE);" +
					"CREATE INDEX [idxTrackArtist] ON [tblTrack] ([TrackArtist] COLLATE NOCASE);" +
					"CREATE INDEX [idxTrackFile] ON [tblTrack] ([TrackFile])");
				// The triggers keep AlbumDuration and ArtistDuration equal to the sum of their
				// tracks' durations. For example, inserting a 240 s track into an album at 1000
				// gives 1240. Deleting a track also removes its history rows, plus any album or
				// artist left without tracks.
				sql.Execute("CREATE TRIGGER DurationInsert AFTER INSERT ON tblTrack " +
					"BEGIN " +
					  "UPDATE tblAlbum SET AlbumDuration = (AlbumDuration + new.TrackDuration) WHERE AlbumId = new.AlbumId; " +
					  "UPDATE tblArtist SET ArtistDuration = (ArtistDuration + new.TrackDuration) WHERE ArtistId = new.ArtistId; " +
					"END;" +
					"CREATE TRIGGER DurationUpdate AFTER UPDATE ON tblTrack " +
					"BEGIN " +
					  "UPDATE tblAlbum SET AlbumDuration = (AlbumDuration + new.TrackDuration - old.TrackDuration) WHERE AlbumId = new.AlbumId; " +
					  "UPDATE tblArtist SET ArtistDuration = (ArtistDuration + new.TrackDuration - old.TrackDuration) WHERE ArtistId = new.ArtistId; " +
					"END;" +
					"CREATE TRIGGER DurationDelete AFTER DELETE ON tblTrack " +
					"BEGIN " +
					  "UPDATE tblAlbum SET AlbumDuration = (AlbumDuration - old.TrackDuration) WHERE AlbumId = old.AlbumId; " +
					  "UPDATE tblArtist SET ArtistDuration = (ArtistDuration - old.TrackDuration) WHERE ArtistId = old.ArtistId; " +
					  "DELETE FROM tblHistory WHERE TrackId = old.TrackId;" +					  
					  "DELETE FROM tblAlbum WHERE tblAlbum.AlbumId = old.AlbumId AND AlbumId NOT IN (SELECT AlbumId FROM tblTrack WHERE tblTrack.AlbumId = old.AlbumId);" +					  
					  "DELETE FROM tblArtist WHERE tblArtist.ArtistId = old.ArtistId AND ArtistId NOT IN (SELECT ArtistId FROM tblTrack WHERE tblTrack.ArtistId = old.ArtistId);" +
					"END;");
				
				//user's playlists
				sql.Execute("CREATE TABLE tblPlaylist(" +
					"PlaylistId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,"+
					"UserId INTEGER NOT NULL," +
					"PlaylistName TEXT COLLATE NOCASE DEFAULT ('')," +
					"PlaylistShared INTEGER NOT NULL DEFAULT((0))" +
					")");
				
				//playlist tracks
				sql.Execute("CREATE TABLE tblPlaylistTrack(" +
					"PlaylistId INTEGER NOT NULL," +
					"TrackId INTEGER NOT NULL" +
					")");
				
				//users
				sql.Execute("CREATE TABLE tblUser(" +
					"UserId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL," +
					"UserName TEXT COLLATE NOCASE NOT NULL," +
					"UserPasswordCrypt TEXT NOT NULL," +
					"UserSalt TEXT NOT NULL," +
					"LastFmUser TEXT COLLATE NOCASE," +
					"LastFmPasswordCrypt TEXT," +
					"LastFmTimeQuote INTEGER NOT NULL DEFAULT((50))," +
					"LastFmEnabled INTEGER NOT NULL DEFAULT((0))," +
					"IsAdmin INTEGER NOT NULL DEFAULT((0))," +
					"Theme TEXT NOT NULL DEFAULT('green')" +
					")");
				
				//bookmarks
				sql.Execute("CREATE TABLE tblBookmark(" +
					"BookmarkId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL," +
					"UserId INTEGER NOT NULL," +
					"BookmarkUrl TEXT COLLATE NOCASE NOT NULL," +
					"BookmarkName TEXT NOT NULL," +
					"BookmarkCategory INTEGER NOT NULL DEFAULT((1))," +
					"BookmarkIsRss INTEGER NOT NULL DEFAULT((0))," +
					"BookmarkIsRssDefault INTEGER NOT NULL DEFAULT((0))" +
					")");
				
				//shares
				sql.Execute("CREATE TABLE tblShares(" +
					"ShareId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL," +
					"ShareParentId INTEGER NOT NULL DEFAULT((0))," +
					"ShareName TEXT COLLATE NOCASE NOT NULL," +
					"ShareDirectory TEXT NOT NULL," +
					"SharePriority INTEGER NOT NULL DEFAULT((10))," +
					"ShareEnabled INTEGER NOT NULL DEFAULT((1))," +
					"DateSynched DATETIME" +
					")");
				
				//play history
				sql.Execute("CREATE TABLE tblHistory(" +
					"UserId INTEGER," +
					"TrackId INTEGER," +
					"DatePlayed DATETIME DEFAULT CURRENT_TIMESTAMP" +
					")");
				
				//public playlist with most played
				sql.Execute("CREATE TABLE tblPlaylistShared(" +
					"UserName TEXT," +
					"TrackId INTEGER," +
					"TrackName TEXT," +
					"AlbumId INTEGER," +
					"ArtistId INTEGER," +
					"ArtistName TEXT," +
					"DateAdded DATETIME DEFAULT CURRENT_TIMESTAMP" +
					")");
			}
		}

		/// <summary>
		/// Get all artists from the database
		/// First 4 albums that have a cover for each artist as well
		/// </summary>
		/// <returns>list of artists</returns>
		public static List<Artist> GetArtists()
		{
			// A null genre means no genre filter.
			return GetArtists(null);
		}
		
		/// <summary>
		/// Get artists from a specific genre
		/// First 4 albums that have a cover for each artist as well
		/// </summary>
		/// <param name="genre">genre to select</param>
		/// <returns>list of artists</returns>
		public static List<Artist> GetArtists(string genre)
		{
			// The query yields one row per artist and album, ordered by name. Consecutive rows
			// with the same ArtistId are folded into one Artist. The INNER JOIN means artists
			// without albums never appear.
			List<Artist> artists = new List<Artist>();
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				string query = "SELECT tblArtist.ArtistName, tblArtist.ArtistId, tblArtist.ArtistGenre, tblArtist.ArtistDuration, tblAlbum.AlbumHasCover, tblAlbum.AlbumId\n"+
						  		"FROM tblArtist\n"+
							  	"INNER JOIN tblAlbum ON tblAlbum.ArtistId = tblArtist.ArtistId";
				query = AppendWhereStatement(query, "tblArtist.IsActive=1");
				if(genre != null)
				{
					query = AppendWhereStatement(query, sql.ToSqliteCommandString("ArtistGenre = '{0}'", false, genre));
				}
				query += " ORDER BY ArtistName ASC";
				
				using(SqliteDataReader reader = sql.GetDataReader(query))
				{
					int prevArtistId = 0;
					int counter = 0;
					Artist artist = null;
					while(reader.Read())
					{
						int artistId = Convert.ToInt32(reader["ArtistId"]);
						bool hasCover = Convert.ToInt32(reader["AlbumHasCover"]) == 1;
						// A change of id starts a new Artist and flushes the previous one.
						// prevArtistId > 0 skips the flush on the first row, because AUTOINCREMENT
						// ids start at 1.
						if(prevArtistId != artistId)
						{
							if(prevArtistId > 0)
							{
								artists.Add(artist);
							}
							artist = new Artist(artistId, reader["ArtistName"].ToString(), reader["ArtistGenre"].ToString(), Convert.ToInt32(reader["ArtistDuration"]));
							counter = 0;
						}
						// At most four albums that have a cover are kept per artist. Albums
						// without a cover do not count toward the four.
						if(counter < 4)
						{
							if(hasCover)
							{
								artist.Albums.Add(new Album(Convert.ToInt32(reader["AlbumId"]),"", "DB/Cache/Covers/" + reader["AlbumId"].ToString() + ".jpg",0));
								counter++;
							}
						}
						prevArtistId = artistId;
					}
					//add the last artist:
					if(artist != null)
					{
						artists.Add(artist);
					}
				}
			}
			return artists;
		}
		
		/// <summary>
		/// Get all albums from the database
		/// </summary>
		/// <returns>list of albums</returns>
		public static List<AlbumListItem> GetAlbums(string genre)
		{
			return GetAlbums(0, genre);
		}
		
		/// <summary>
		/// Get a list of albums for a specific artist
		/// </summary>
		/// <param name="artistId">The artist which will filter the albums</param>
		/// <returns>List of albums</returns>
		public static List<AlbumListItem> GetAlbums(int artistId)
		{
			return GetAlbums(artistId,null);
		}

		/// <summary>
		/// Generic method to get albums in the database
		/// </summary>
		/// <param name="artistId">the artist which will filter the albums, 0 for all artists</param>
		/// <returns>list of albums</returns>
		private static List<AlbumListItem> GetAlbums(int artistId, string genre)
		{
			List<AlbumListItem> albums = new List<AlbumListItem>();
			string query = "";
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				query = "SELECT tblAlbum.AlbumId, tblAlbum.ArtistId, tblArtist.ArtistName, tblAlbum.AlbumName, tblAlbum.AlbumReleaseYear, tblAlbum.AlbumDuration, tblAlbum.AlbumHasCover \n"+
					"FROM tblAlbum \n"+
					"INNER JOIN tblArtist ON tblAlbum.ArtistId = tblArtist.ArtistId";
				query = AppendWhereStatement(query, "tblAlbum.IsActive=1");
				if(genre != null)
				{
					query = AppendWhereStatement(query, sql.ToSqliteCommandString("tblArtist.ArtistGenre = '{0}'", false, genre));
				}
				if(artistId > 0)
				{
					query = AppendWhereStatement(query, "tblAlbum.ArtistId="+artistId);
					query += " ORDER BY tblAlbum.AlbumReleaseYear DESC";
				}
				else
				{
					query += " ORDER BY tblAlbum.AlbumName ASC";
				}
				using(SqliteDataReader reader = sql.GetDataReader(query))
				{
					while(reader.Read())
					{
						string cover = "Images/case.jpg";
						
						if(Convert.ToInt32(reader["AlbumHasCover"]) == 1)
						{
							cover = "DB/Cache/Covers/" + reader["AlbumId"].ToString() + ".jpg";
						}
						AlbumListItem album = new AlbumListItem(Convert.ToInt32(reader["AlbumId"]), 
							reader["AlbumName"].ToString(), 
							reader["ArtistName"].ToString(), 
							cover, 
							Convert.ToInt32(reader["AlbumReleaseYear"]),
							Convert.ToInt32(reader["AlbumDuration"]));
						albums.Add(album);
					}
				}
			}
			return albums;
		}

		/// <summary>
		/// Retrieves detailed information about an album
		/// Including artist, artistid, album, tracks
		/// </summary>
		/// <param name="shares">User's allowed shares</param>
		/// <param name="albumId">the album to search for</param>
		/// <returns>Artist with Album(s) and Track(s)</returns>
		public static Artist GetAlbum(string shares, int albumId)
		{
			// Returns null when the album has no enabled tracks in the allowed shares. Otherwise
			// the Artist holds exactly one album, Albums[0], with its tracks.
			Artist artist = null;
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				string query = 
					"SELECT tblAlbum.AlbumId, tblAlbum.AlbumName, tblAlbum.AlbumReleaseYear, tblAlbum.AlbumHasCover, tblTrack.TrackId, tblTrack.TrackNumber, tblTrack.TrackName, tblTrack.TrackArtist, tblTrack.TrackDuration, tblTrack.TrackPlayCount, tblTrack.TrackRating, tblArtist.ArtistName, tblArtist.ArtistId, tblArtist.ArtistGenre \n"+
					"FROM tblAlbum \n"+
					"INNER JOIN tblTrack ON tblAlbum.AlbumId = tblTrack.AlbumId \n"+
					"INNER JOIN tblArtist ON tblAlbum.ArtistId = tblArtist.ArtistId \n"+
					"WHERE tblTrack.TrackDisabled = 0 AND tblAlbum.AlbumId = "+albumId;
				if(shares != null)
				{
					// shares is a comma-separated list of ids. Everything except digits and commas
					// is stripped, so "1, 3;x" becomes "1,3". A null shares value means no
					// restriction.
					query += " AND tblTrack.ShareId IN (" + Regex.Replace(shares, @"[^\d,]", "") + ")";
				}
				query += " ORDER BY tblTrack.TrackNumber, tblTrack.TrackId ASC";
				using (SqliteDataReader reader = sql.GetDataReader(query))
				{
					int counter = 0;
					while(reader.Read())
					{
						Track track = null;
						if(artist == null)
						{
							artist = new Artist(Convert.ToInt32(reader["ArtistId"]), reader["ArtistName"].ToString(), reader["ArtistGenre"].ToString());
						}
						// The album is built from the first row only. Every row belongs to the
						// same album, so later rows only add tracks.
						if(counter == 0)
						{
							string cover = Convert.ToInt32(reader["AlbumHasCover"]) == 1 ? "DB/Cache/Covers/" + reader["AlbumId"].ToString() + ".jpg" : "Images/case.jpg";
							Album album = new Album(Convert.ToInt32(reader["AlbumId"]), 
								reader["AlbumName"].ToString(), 
								cover, 
								Convert.ToInt32(reader["AlbumReleaseYear"]));
							artist.Albums.Add(album);
							track = new Track(Convert.ToInt32(reader["TrackId"]), 
								Convert.ToInt32(reader["TrackNumber"]),
								reader["TrackName"].ToString(),
								reader["TrackArtist"].ToString(),
								"",
								Convert.ToInt32(reader["TrackDuration"]),
								Convert.ToInt32(reader["TrackRating"]),
								Convert.ToInt32(reader["TrackPlayCount"]),
								0);
							artist.Albums[0].Tracks.Add(track);
						}
						else
						{
							track = new Track(Convert.ToInt32(reader["TrackId"]), 
								Convert.ToInt32(reader["TrackNumber"]),
								reader["TrackName"].ToString(),
								reader["TrackArtist"].ToString(),
								"",
								Convert.ToInt32(reader["TrackDuration"]),
								Convert.ToInt32(reader["TrackRating"]),
								Convert.ToInt32(reader["TrackPlayCount"]),
								0);
							artist.Albums[0].Tracks.Add(track);
						}
						counter ++;
					}
				}
			}
			return artist;
		}

		/// <summary>
		/// Returns the distinct genres with number of artists
		/// </summary>
		/// <returns>List of genres</returns>
		public static List<Genre> GetGenres(string shares)
		{
			List<Genre> genres = new List<Genre>();
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				// Total() returns 0.0 instead of NULL when all durations are NULL, so
				// Convert.ToInt32 always receives a number.
				string query = 
					"SELECT ArtistGenre, Count(ArtistId) AS CountArtist, Total(ArtistDuration) AS ArtistDuration\n"+
					"FROM tblArtist\n"+
					"WHERE IsActive = 1\n"+
					"GROUP BY ArtistGenre \n"+
					"ORDER BY ArtistGenre ASC";
				using (SqliteDataReader reader = sql.GetDataReader(query))
				{
					while(reader.Read())
					{
						Genre genre = new Genre(reader["ArtistGenre"].ToString(), 
							Convert.ToInt32(reader["CountArtist"]),
							Convert.ToInt32(reader["ArtistDuration"]));
						genres.Add(genre);
					}
				}
			}
			return genres;
		}
		
		/// <summary>
		/// Get a track based on ID
		/// </summary>
		/// <param name="trackId">id to search for</param>
		/// <returns>track</returns>
		public static Track GetTrack(int trackId)		
		{
			return GetTrack(trackId, false);
		}
		
		/// <summary>
		/// Get a track based on ID
		/// </summary>
		/// <param name="trackId">id to search for</param>
		/// <param name="setArtist">if an artist should be searched for as well</param>
		/// <returns>track</returns>
		public static Track GetTrack(int trackId, bool setArtist)
		{
			// When the id is not found, a track with id 0 and empty fields is returned.
			Track track = new Track(0,0,"","","",0,0,0,0);
			using (SqliteServer sql = new SqliteServer("Default", true))
			{
				string query = "SELECT * FROM tblTrack WHERE TrackId = {0}";
				if(setArtist == true)
				{
					query = "SELECT tblTrack.*, tblArtist.ArtistName FROM tblTrack INNER JOIN tblArtist ON tblTrack.ArtistId = tblArtist.ArtistId WHERE TrackId = {0}";
				}
				using (SqliteDataReader reader = sql.GetDataReader(query, trackId))
				{
					if(reader.Read())
					{
						string artist = (string)reader["TrackArtist"];
						// TrackArtist takes precedence. The album artist's name is used only when
						// setArtist is true and TrackArtist is empty.
						if(setArtist && string.IsNullOrEmpty(artist))
						{
							artist = (string)reader["ArtistName"];
						}
						track = new Track(trackId, Convert.ToInt32(reader["TrackNumber"]), (string)reader["TrackName"], artist, (string)reader["TrackFile"], 
						Convert.ToInt32(reader["TrackDuration"]), Convert.ToInt32(reader["TrackRating"]), Convert.ToInt32(reader["TrackPlayCount"]), Convert.ToInt32(reader["ShareId"]));
                        // TrackLyric may be NULL and is mapped to "".
                        track.Lyric = reader["TrackLyric"] != DBNull.Value ? (string)reader["TrackLyric"] : "";
					}
				}
			}
			return track;
		}
		
		/// <summary>
		/// Gets total track count for the allowed shares
		/// </summary>
		/// <param name="shares">user's allowed shares</param>
		/// <returns>total track count</returns>
		public static int GetTrackCount(string shares)
		{
			int count = 0;
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				string query = "SELECT COUNT(*) FROM tblTrack WHERE TrackDisabled = 0";
				if(shares != null)
				{
					query += " AND ShareId IN (" + Regex.Replace(shares, @"[^\d,]", "") + ")";
				}
				// Execute's return value is taken as the COUNT(*) result, just as SaveUser takes
				// it as last_insert_rowid().
				count = sql.Execute(query);
			}
			return count;
		}

		/// <summary>
		/// Retrieve tracks in the database with pagenation and sorting
		/// </summary>
		/// <param name="page">page number, should start at 0</param>
		/// <param name="pagesize">number of tracks in a page</param>
		/// <param name="orderby">order by clause</param>
		/// <param name="shares">user's allowed shares</param>
		/// <param name="totalHits">total number of tracks that would result from this query</param>
		/// <returns>List of tracks for display</returns>
		public static List<TrackListItem> GetTracks(string shares, string query, string orderby, int page, int pagesize, out int totalHits)
		{
			return GetTracks(shares, query, false, orderby, page, pagesize, out totalHits);
		}
		
		/// <summary>
		/// Paging happens while reading. Every matching row is read and counted into totalHits, and
		/// only rows startIndex to startIndex+pagesize-1 are kept. For example, page 2 with size 50
		/// keeps rows 100 to 149.
		/// </summary>
		public static List<TrackListItem> GetTracks(string shares, string query, bool queryIsLyric, string orderby, int page, int pagesize, out int totalHits)
		{
			List<TrackListItem> tracks = new List<TrackListItem>();
			int pageCounter = pagesize;
			int startIndex = page * pagesize;
			int i = 0, j = 0;
			totalHits = 0;
			Library library = new Library();
			
			//check for tables:
			if(orderby.IndexOf("Artist") > -1)
			{
				orderby = "tblArtist." + orderby;
			}
			else if(orderby.IndexOf("Album") > -1)
			{
				orderby = "tblAlbum." + orderby;
			}
			else
			{
				orderby = "tblTrack." + orderby;
			}
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				string sqlQuery = "SELECT tblTrack.TrackId, tblTrack.TrackNumber, tblTrack.TrackName, tblTrack.TrackArtist, tblTrack.TrackDuration, tblTrack.TrackPlayCount, tblTrack.TrackRating, tblTrack.TrackDateAdded,\n"+
						"tblArtist.ArtistId, tblArtist.ArtistName, tblAlbum.AlbumId, tblAlbum.AlbumName, tblAlbum.AlbumHasCover\n"+
						"FROM tblTrack\n"+
						"INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId\n"+
						"INNER JOIN tblAlbum ON tblAlbum.AlbumId = tblTrack.AlbumId\n"+
						"WHERE tblTrack.TrackDisabled = 0";
				if(shares != null)
				{
					// The query already contains WHERE, so this and the following filters are
					// joined with AND.
					sqlQuery = AppendWhereStatement(sqlQuery, "tblTrack.ShareId IN (" + Regex.Replace(shares, @"[^\d,]", "") + ")");
				}
				if(!string.IsNullOrEmpty(query))
				{
					if(queryIsLyric)
					{
						// The lyric search looks only at TrackLyric. Otherwise the title, album
						// artist and track artist are searched.
						sqlQuery = AppendWhereStatement(sqlQuery, sql.ToSqliteCommandString("tblTrack.TrackLyric LIKE '%{0}%'", false, query));
					}
					else
					{
						sqlQuery = AppendWhereStatement(sqlQuery, sql.ToSqliteCommandString("(tblTrack.TrackName LIKE '%{0}%' OR tblArtist.ArtistName LIKE '%{0}%' OR tblTrack.TrackArtist LIKE '%{0}%')", false, query));
					}
											
				}	
				// Characters other than word characters, whitespace, commas and dots are removed
				// from orderby before it is used.
				sqlQuery += " " + sql.ToSqliteCommandString("ORDER BY {0}", false, Regex.Replace(orderby, @"[^\w\s,.]", ""));
				using (SqliteDataReader reader = sql.GetDataReader(sqlQuery))
				{
					while(reader.Read())
					{
						if(i >= startIndex && j < pageCounter)
						{
							string cover = "Images/case.jpg";
							if(Convert.ToInt32(reader["AlbumHasCover"]) == 1)
							{
								cover = "DB/Cache/Covers/" + reader["AlbumId"] + ".jpg";
							}
							TrackListItem track = new TrackListItem(Convert.ToInt32(reader["TrackId"]), Convert.ToInt32(reader["TrackNumber"]), 
								reader["TrackName"].ToString(), reader["TrackArtist"].ToString(), "",
								Convert.ToInt32(reader["TrackDuration"]), Convert.ToInt32(reader["TrackRating"]), Convert.ToInt32(reader["TrackPlayCount"]),
								Convert.ToInt32(reader["ArtistId"]), reader["ArtistName"].ToString(), Convert.ToInt32(reader["AlbumId"]), reader["AlbumName"].ToString(), 
								cover, Convert.ToDateTime(reader["TrackDateAdded"]).ToLocalTime());
							tracks.Add(track);
							j++;
						}
						i++;
					}
				}
			}
			totalHits = i;
			return tracks;
		}

        /// <summary>
        /// Overwrite the lyrics of the track
        /// </summary>
        /// <param name="trackId">Track to save to</param>
        /// <param name="lyrics">Lyric to save for the track</param>
        public static void SaveLyrics(int trackId, string lyrics)
        {
            using (SqliteServer sql = new SqliteServer("Default", true))
            {
                sql.Execute("UPDATE tblTrack SET TrackLyric = '{0}' WHERE TrackId = {1}", lyrics, trackId);
            }
        }
		
		/// <summary>
		/// Get the play history
		/// </summary>
		/// <param name="userId">userid for the play history</param>
		/// <param name="date">date for the list of plyed tracks</param>
		/// <param name="datePart">defines wheter the date is the start of a year, month or day; y=year, m=month, d=day</param>
		/// <returns>List of tracks</returns>
		public static List<TrackListItem> GetHistory(int userId, DateTime date, string datePart)
		{
			List<TrackListItem> tracks = new List<TrackListItem>();
			// Any datePart other than "m" or "d" is treated as a year.
			string modifier = "start of year";
			if(datePart == "m")
			{
				modifier = "start of month";
			}
			else if(datePart == "d")
			{
				modifier = "start of day";
			}
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				// DatePlayed is truncated to the start of the year, month or day in UTC and
				// compared for equality. date must therefore be the first day of the period. A
				// mid-month date with "m" matches nothing.
				string query = 
					"SELECT tblTrack.TrackId, tblTrack.TrackNumber, tblTrack.TrackName, tblTrack.TrackArtist, tblTrack.TrackDuration, tblTrack.TrackPlayCount, tblTrack.TrackRating, \n"+
						"tblHistory.DatePlayed,\n"+
						"tblArtist.ArtistId, tblArtist.ArtistName, tblAlbum.AlbumId, tblAlbum.AlbumName, tblAlbum.AlbumHasCover\n"+
						"FROM tblHistory\n"+
						"INNER JOIN tblTrack ON tblTrack.TrackId = tblHistory.TrackId\n"+
						"INNER JOIN tblArtist ON tblArtist.ArtistId = tblTrack.ArtistId\n"+
						"INNER JOIN tblAlbum ON tblAlbum.AlbumId = tblTrack.AlbumId\n"+
						"WHERE tblTrack.TrackDisabled = 0 AND tblHistory.UserId = {0} AND date(DatePlayed, '"+ modifier+ "') = '"+ date.ToString("yyyy-MM-dd") +"'\n"+
						"ORDER BY tblHistory.DatePlayed DESC";
				
				using (SqliteDataReader reader = sql.GetDataReader(query, userId))
				{
					while(reader.Read())
					{
							string cover = "Images/case.jpg";
							if(Convert.ToInt32(reader["AlbumHasCover"]) == 1)
							{
								cover = "DB/Cache/Covers/" + reader["AlbumId"] + ".jpg";
							}
							TrackListItem track = new TrackListItem(Convert.ToInt32(reader["TrackId"]), Convert.ToInt32(reader["TrackNumber"]), 
								reader["TrackName"].ToString(), reader["TrackArtist"].ToString(), "",
								Convert.ToInt32(reader["TrackDuration"]), Convert.ToInt32(reader["TrackRating"]), Convert.ToInt32(reader["TrackPlayCount"]),
								Convert.ToInt32(reader["ArtistId"]), reader["ArtistName"].ToString(), Convert.ToInt32(reader["AlbumId"]), reader["AlbumName"].ToString(), 
								cover, Convert.ToDateTime(reader["DatePlayed"]).ToLocalTime());
							tracks.Add(track);
					}
				}
			}
			return tracks;
		}
		
		/// <summary>
		/// Add a track to the history
		/// </summary>
		/// <param name="userId">user who played the track</param>
		/// <param name="trackId">id of the played track</param>
		public static void AddToHistory(int userId, int trackId)
		{
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				string query = "INSERT INTO tblHistory(UserId, TrackId) VALUES({0}, {1})";
				sql.Execute(query, userId, trackId);
			}
		}
		
		/// <summary>
		/// Get a list of dates the listener played music
		/// </summary>
		/// <param name="userId">specific user</param>
		/// <returns>List of dates</returns>
		public static List<DateTime> GetPlayDates(int userId)
		{
			List<DateTime> dates = new List<DateTime>();
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				// date() yields 'YYYY-MM-DD' text, giving one entry per distinct UTC day.
				// GetDateTime parses it.
				using (SqliteDataReader reader = sql.GetDataReader("SELECT DISTINCT date(DatePlayed) FROM tblHistory WHERE UserId = {0}", userId))
				{
					while(reader.Read())
					{
						dates.Add(reader.GetDateTime(0));
					}
				}
			}
			return dates;
		}
		#endregion
		
		#region Users
		/// <summary>
		/// Get all defined users
		/// </summary>
		/// <returns>List of users</returns>
		public static List<User> GetUsers()
		{
			List<User> users = new List<User>();
			string query = "SELECT UserId, Username, IsAdmin FROM tblUser";
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				using(SqliteDataReader reader = sql.GetDataReader(query))
				{
					while(reader.Read())
					{
						// The password is not loaded, so each User carries "".
						User user = new User(Convert.ToInt32(reader["UserId"]), reader["UserName"].ToString(), "", Convert.ToInt32(reader["IsAdmin"]) == 1);
						users.Add(user);
					}
				}
			}
			return users;
		}
		
		/// <summary>
		/// Save user data
		/// </summary>
		/// <param name="user">user to save; Id should be 0 if the user is new</param>
		/// <returns>Id of the user</returns>
		public static int SaveUser(User user)
		{
			// Id 0 inserts a new user with a new salt and returns the new id. An update with an
			// empty password keeps the old hash and salt. Any other update creates a new salt.
			int userId = user.Id;
			string cryptoSalt = "";
			string crypto = "";
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				if(user.Id == 0)
				{					
					cryptoSalt = "";
					crypto = GetSaltedPassword(user.Password, null, out cryptoSalt);
					userId = sql.Execute("INSERT INTO tblUser(UserName, UserPasswordCrypt, UserSalt, IsAdmin) VALUES('{0}', '{1}', '{2}', {3});SELECT last_insert_rowid()",
					                                user.Username, crypto, cryptoSalt, user.IsAdmin);
				}
				else if(string.IsNullOrEmpty(user.Password))
				{
					sql.Execute("UPDATE tblUser SET UserName = '{0}', IsAdmin = {1} WHERE UserId = {2}", user.Username, user.IsAdmin, user.Id);
				}
				else
				{
					cryptoSalt = "";
					crypto = GetSaltedPassword(user.Password, null, out cryptoSalt);
					// Placeholder {4} is the salt, so the argument order differs from the order of
					// the columns in the SQL.
					sql.Execute("UPDATE tblUser SET UserName = '{0}', UserPasswordCrypt = '{1}', UserSalt = '{4}', IsAdmin = {2} WHERE UserId = {3}", 
					            user.Username, crypto, user.IsAdmin, user.Id, cryptoSalt);
				}
			}
			return userId;
		}
		
		/// <summary>
		/// Delete a user including his playlists, history and bookmarks
		/// </summary>
		/// <param name="id">User to delete</param>
		/// <returns>Return true if the user was deleted</returns>
		public static bool DeleteUser(int id)
		{
			// Deletion requires at least one admin other than id. Otherwise nothing is deleted and
			// false is returned.
			bool result = false;
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				//at least 1 user has to be available as an admin
				int adminCount = 0;
				using(SqliteDataReader reader = sql.GetDataReader("SELECT COUNT(*) AS C FROM tblUser WHERE IsAdmin = 1 AND UserId <> {0}", id))
				{
					if(reader.Read())
					{
						adminCount = Convert.ToInt32(reader["C"]);
					}
				}
				if(adminCount > 0)
				{
					// Playlist tracks must go before the playlists, because the subquery finds
					// them through tblPlaylist.
					sql.Execute("DELETE FROM tblPlaylistTrack WHERE PlaylistId IN (SELECT PlaylistId FROM tblPlaylist WHERE UserId = {0})", id);
					sql.Execute("DELETE FROM tblPlaylist WHERE UserId = {0}", id);
					sql.Execute("DELETE FROM tblHistory WHERE UserId = {0}", id);
					sql.Execute("DELETE FROM tblBookmark WHERE UserId = {0}", id);
					sql.Execute("DELETE FROM tblUser WHERE UserId = {0}", id);
					result = true;
				}
			}
			return result;
		}
		
		/// <summary>
		/// Authenticate a user
		/// </summary>
		/// <param name="username">Given username</param>
		/// <param name="password">Given password</param>
		/// <param name="userId">out; Userid of the user|0 of invalid</param>
		/// <returns>true if the user is valid</returns>
		public static bool Authenticate(string username, string password, out int userId, out bool isAdmin, out string theme, out string lastFmUsr, out string lastFmPwd)
		{
			// On failure every out value keeps these defaults: userId 0, not admin, theme "green",
			// and empty Last.fm fields. An empty username or password returns false without a
			// query.
			bool valid = false;
			isAdmin = false;
			theme = "green";
			userId = 0;
			lastFmUsr = "";
			lastFmPwd = "";
			if(string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
			{
				return valid;
			}
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				using (SqliteDataReader reader = sql.GetDataReader("SELECT UserPasswordCrypt, UserSalt, UserId, IsAdmin, Theme, LastFmUser, LastFmPasswordCrypt FROM tblUser WHERE UserName = '{0}'", username))
				{
					if(reader.Read())
					{
						string salt = null;
						//check the password for identity
						if(GetSaltedPassword(password, (string)reader["UserSalt"], out salt) == (string)reader["UserPasswordCrypt"])
						{
							userId = Convert.ToInt32(reader["UserId"]);
							isAdmin = Convert.ToInt32(reader["IsAdmin"]) == 1;
							theme = (string)reader["Theme"];
							lastFmUsr = reader["LastFmUser"].ToString();
							lastFmPwd = reader["LastFmPasswordCrypt"].ToString();
							if(!string.IsNullOrEmpty(lastFmPwd))
							{
								// The stored Last.fm password is decrypted with the configured key
								// and returned as plain text.
								lastFmPwd = DecryptRijndael(lastFmPwd);
							}
							valid = true;
						}
					}
				}
			}
			return valid;
		}

		/// <summary>
		/// Get a salted md5 hashed pwd
		/// Goal behind this routine is: store passwords in a more safe hash
		/// Safe against rainbow and dictionary attacks.
		/// a salt is created and stored with the hash.
		/// Don't know the original password, but we do know the salt + hash
		/// we can also salt user input, create the same salt + hash and compare.
		/// If both are the same, we know the password is the same
		/// </summary>
		/// <param name="password">password you want to salt encrypt</param>
		/// <param name="salt">out string; salt</param>
		/// <returns>salted encryted password</returns>
		public static string GetSaltedPassword(string password, string definedSalt, out string salt)
		{
            // A null definedSalt creates a new random 6-byte salt. Otherwise the stored base64
            // salt is decoded. The hash is MD5 over the UTF-8 password bytes followed by the salt
            // bytes. That order must not change, or stored hashes stop matching. The results are
            // base64: 8 characters for the salt and 24 for the hash.
            byte[] saltBytes = new byte[6];
            RNGCryptoServiceProvider rng;
			if(definedSalt == null)
            {
                rng= new RNGCryptoServiceProvider();
                rng.GetBytes(saltBytes);
            }
            else
            {
                saltBytes = Convert.FromBase64String(definedSalt);
            }
            MD5 md5 = new MD5CryptoServiceProvider();

            UTF8Encoding encoding = new UTF8Encoding();
            byte[] passwordBytes = encoding.GetBytes(password);

            byte[] passwordSaltBytes = new byte[saltBytes.Length + passwordBytes.Length];
            Array.Copy(passwordBytes, passwordSaltBytes, passwordBytes.Length);
            Array.Copy(saltBytes, 0, passwordSaltBytes, passwordBytes.Length, saltBytes.Length);
            byte[] cryptBytes = md5.ComputeHash(passwordSaltBytes);

            salt = Convert.ToBase64String(saltBytes);
            return Convert.ToBase64String(cryptBytes);
		}
		
		/// <summary>
		/// Encrypt data with rijndael 
		/// </summary>
		/// <param name="input">input to encrypt</param>
		public static string EncryptRijndael(string input)
		{
			// The key and IV come as base64 from the RijndaelKey and RijndaelIV app settings.
			// DecryptRijndael reads the same pair, so changing either makes stored values
			// unreadable.
			byte[] defaultKey = Convert.FromBase64String(ConfigurationManager.AppSettings["RijndaelKey"]);
			byte[] defaultIv = Convert.FromBase64String(ConfigurationManager.AppSettings["RijndaelIV"]);
			return EncryptRijndael(input, defaultKey, defaultIv);
		}
		/// <summary>
		/// Encrypt data with rijndael 
		/// </summary>
		/// <param name="input">input to encrypt</param>
		/// <param name="key">Key to use for encryption</param>
		/// <param name="iv">To use's IV</param>
		public static string EncryptRijndael(string input, byte[] key, byte[] iv)
		{
			MemoryStream memoryStream = new MemoryStream();
			byte[] encryptedContent = null;
			
			Rijndael rijndael = Rijndael.Create();
			CryptoStream cryptoStream = new CryptoStream(memoryStream , rijndael.CreateEncryptor(key, iv), CryptoStreamMode.Write);
						
			try
			{
				byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
				cryptoStream.Write(inputBytes, 0, inputBytes.Length);
				// FlushFinalBlock writes the padded last block. Without it, ToArray would miss the
				// end of the data.
				cryptoStream.FlushFinalBlock();
				encryptedContent = memoryStream.ToArray();
			}
			finally
			{
				memoryStream.Dispose();
				cryptoStream.Dispose();
			}
			// Base64 lets the result go into a TEXT column and a quoted SQL string.
			return Convert.ToBase64String(encryptedContent);
		}
		
		/// <summary>
		/// Decrypt data with rijndael
		/// </summary>
		/// <param name="input">input to decrypt</param>
		public static string DecryptRijndael(string input)
		{
			string decryptedContent = null;
			byte[] key = Convert.FromBase64String(ConfigurationManager.AppSettings["RijndaelKey"]);
			byte[] iv = Convert.FromBase64String(ConfigurationManager.AppSettings["RijndaelIV"]);
			byte[] enc = Convert.FromBase64String(input);
			
			MemoryStream memoryStream = new MemoryStream(enc);
			// Padding makes the ciphertext at least as long as the plaintext, so a buffer of its
			// length is large enough.
			byte[] fromEncrypt = new byte[enc.Length];
			
			Rijndael rijndael = Rijndael.Create();
			CryptoStream cryptoStream = new CryptoStream(memoryStream , rijndael.CreateDecryptor(key, iv), CryptoStreamMode.Read);
						
			try
			{
				int bytesRead = cryptoStream.Read(fromEncrypt, 0, fromEncrypt.Length);
				decryptedContent = System.Text.Encoding.UTF8.GetString(fromEncrypt, 0, bytesRead);
			}
			finally
			{
				memoryStream.Dispose();
				cryptoStream.Dispose();
			}
			return decryptedContent;
		}
		#endregion //Users
		
		#region Shares
		/// <summary>
		/// Get a list of avaliable shares
		/// </summary>
		/// <returns>List of shares</returns>
		public static List<Share> GetShares()
		{
			List<Share> shares = new List<Share>();
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				using (SqliteDataReader reader = sql.GetDataReader("SELECT * FROM tblShares ORDER BY SharePriority DESC, ShareParentId ASC, ShareDirectory ASC"))
				{
					while(reader.Read())
					{
						// MinValue marks a share that has never been synced.
						DateTime synched = DateTime.MinValue;
						if(reader["DateSynched"] != DBNull.Value)
						{
							synched = Convert.ToDateTime(reader["DateSynched"]);
						}
						shares.Add(new Share(Convert.ToInt32(reader["ShareId"]), Convert.ToInt32(reader["ShareParentId"]), (string)reader["ShareName"], 
						                     (string)reader["ShareDirectory"], Convert.ToInt32(reader["SharePriority"]), synched, Convert.ToInt32(reader["ShareEnabled"]) == 1));
					}
				}
			}
			return shares;
		}

		/// <summary>
		/// Saves a share to the database, but does not update the library
		/// </summary>
		/// <param name="share">share to save</param>
		/// <returns>updated share</returns>
		public static Share SaveShare(Share share)
		{
			//check for shares with the same path
			List<Share> shares = GetShares();
			foreach(Share item in shares)
			{
				// A new path inside an existing top-level share becomes that share's child. A
				// separator is appended to the parent path so that "/media/music2" is not treated
				// as being under "/media/music".
				if(item.ParentId == 0 && share.Path.Length > item.Path.Length && share.Path.StartsWith(item.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase))
				{
					share.ParentId = item.Id;
					break;
				}
			}
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				if(share.Id == 0)
				{
					int id = sql.Execute("INSERT INTO tblShares(ShareParentId, ShareName, ShareDirectory, SharePriority, ShareEnabled) VALUES({0}, '{1}', '{2}', {3}, {4});SELECT last_insert_rowid()",
						share.ParentId, share.Name, share.Path, share.Priority, share.Enabled);
					share.Id = id;
					//update the parents tracks
					if(share.ParentId > 0)
					{
						// Tracks whose file lies under the new child path move from the parent
						// share to the child.
						sql.Execute("UPDATE tblTrack SET ShareId = {0} WHERE TrackFile LIKE '{1}%'", id, share.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
					}
				}
				else
				{
					// An update never changes the path or the parent.
					sql.Execute("UPDATE tblShares SET ShareName = '{0}', SharePriority = {1}, ShareEnabled = {2} WHERE ShareId = {3}", 
						share.Name, share.Priority, share.Enabled, share.Id);
				}
			}
            //update the active album flag
            UpdateShare();
			return share;
		}
		
		/// <summary>
		/// Delete a share
		/// </summary>
		/// <param name="id">share to delete</param>
		/// <param name="parentId">parent for the given id</param>
		public static void DeleteShare(int id, int parentId)
		{
			using(SqliteServer sql = new SqliteServer("Default", true))
			{
				//make sure the tracks are no longer disabled
				sql.Execute("UPDATE tblTrack SET TrackDisabled = 0 WHERE AlbumId IN (SELECT AlbumId FROM tblTrack WHERE ShareId = {0})", id);
				// For a child share, its tracks return to the parent and only its row is removed.
				// For a top-level share, its tracks, its children's tracks and the child rows are
				// deleted. The DurationDelete trigger then also removes emptied albums, artists
				// and history.
				if(parentId > 0)
				{
					sql.Execute("UPDATE tblTrack SET ShareId = {0} WHERE ShareId = {1}", parentId, id);
					sql.Execute("DELETE FROM tblShares WHERE ShareId = {0}", id);
				}
				else
				{					
					sql.Execute("DELETE FROM tblTrack WHERE ShareId = {0} OR ShareId IN (SELECT ShareId FROM tblShares WHERE ShareParentId = {0})", id);				
					sql.Execute("DELETE FROM tblShares WHERE ShareId = {0} OR ShareParentId = {0}", id);
				}
			}
			UpdateShare();
		}
		
		/// <summary>
		/// Updates the shares so only active tracks and album/artist combos are active
		/// </summary>
		private static void UpdateShare()
		{
            using (SqliteServer sql = new SqliteServer("Default", true))
			{
                // Everything is reset to inactive, then the artists and albums that have a track
                // in an enabled share are reactivated. Both steps commit together.
                sql.Execute("BEGIN TRANSACTION;" +
				"UPDATE tblArtist SET IsActive = 0;" +
				"UPDATE tblArtist SET IsActive = 1 WHERE ArtistId IN (SELECT ArtistId FROM tblTrack WHERE ShareId IN (SELECT ShareId FROM tblShares WHERE ShareEnabled = 1));" +
				"UPDATE tblAlbum SET IsActive = 0;" +
				"UPDATE tblAlbum SET IsActive = 1 WHERE AlbumId IN (SELECT AlbumId FROM tblTrack WHERE ShareId IN (SELECT ShareId FROM tblShares WHERE ShareEnabled = 1));" +
				"COMMIT TRANSACTION;");
			}
		}
		#endregion //Shares

		#region Common methods
		/// <summary>
		/// Append a sql string with a where clause
		/// </summary>
		/// <param name="sql">source sql-string</param>
		/// <param name="where">where clause to add</param>
		/// <returns>resulting sql-string</returns>
		private static string AppendWhereStatement(string sql, string where)
		{
			// The search for "WHERE " is case-insensitive and covers the whole string. The first
			// filter adds WHERE and later ones add AND. For example, "... FROM tblAlbum" plus
			// "x=1" gives "... FROM tblAlbum WHERE x=1".
			if(sql.IndexOf("WHERE ", StringComparison.CurrentCultureIgnoreCase) == -1)
			{
				sql += " WHERE ";
			}
			else
			{
				sql += " AND ";
			}
			sql += where;
			return sql;
		}
		#endregion
	}
}
