/*
 * Rebuilds or refreshes the music database from the share directories for admins, streaming
 * progress text as it goes. Page_Load loads the shares into m_Shares first. It then either empties
 * the tables and cover cache and scans every root share into a fresh Library, or loads the current
 * rows with ReadDB, lets ScanDir merge changed files into them, writes with UpdateDB and deletes
 * stale rows with CleanDB. Zero Ids and IsDirty flags left by Library.AddTrack tell UpdateDB what
 * to insert or update, and enabled shares are then stamped with the current time.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using TagLib;
using Mono.Data.Sqlite;

namespace CALRIBEX.DB
{
	public class Sync : BasePage
	{
		/// <summary>
		/// Existing share directories, highest SharePriority first; loaded once in Page_Load and
		/// read by ScanDir and GetShare.
		/// </summary>
		private List<CALRIBEX.Abstraction.Share> m_Shares = new List<CALRIBEX.Abstraction.Share>();

		public void Page_Load(object sender, EventArgs e)
		{
			// Unbuffered so each progress line reaches the browser while the long scan runs.
			Response.Buffer = false;

			if(!this.IsAdmin)
			{
				Response.Write("<h1>Unauthorized!</h1>");
				Response.End();
			}

			string mode = Request.QueryString["a"];

			//Get all the shares and store them in the shares List
			using(CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				// Priority order is scan order: tracks from higher-priority shares reach
				// Library.AddTrack first, and an item already marked dirty is not overwritten by a
				// later match.
				using(SqliteDataReader dr = db.GetDataReader("SELECT * FROM tblShares ORDER BY SharePriority DESC"))
				{
					while(dr.Read())
					{
						// A never-synced share keeps DateTime.MinValue, so every file in it counts
						// as modified.
						DateTime synchTime = DateTime.MinValue;
						if(dr["DateSynched"] != System.DBNull.Value)
						{
							synchTime = Convert.ToDateTime(dr["DateSynched"]);
						}

						string path = (string)dr["ShareDirectory"];
						if(System.IO.Directory.Exists(path))
						{
							m_Shares.Add(
								new CALRIBEX.Abstraction.Share(
									Convert.ToInt32(dr["ShareId"]),
									Convert.ToInt32(dr["ShareParentId"]),
									(string)dr["ShareName"],
									path,
									Convert.ToInt32(dr["SharePriority"]),
									synchTime,
									Convert.ToInt32(dr["ShareEnabled"]) == 1
								)
							);
						}
					}
				}
			}

			CALRIBEX.Abstraction.Library library = null;

			//It's a full synch.  EVERYTHING needs to be synched
			if(mode == "Full")
			{
				library = new CALRIBEX.Abstraction.Library();
				// Emptying history and playlists as well leaves no rows tied to the deleted
				// tracks.
				this.ClearDB();

				// Clean Covers directory
				string[] covers = System.IO.Directory.GetFiles(Server.MapPath("Cache" + System.IO.Path.DirectorySeparatorChar + "Covers"), "*.jpg");
				// Cached covers are named by album id, and the rebuilt albums get new ids.
				foreach (string cover in covers)
				{
					System.IO.File.Delete(cover);
				}


				// Only root shares are walked here; child shares are reached by recursion, where
				// ScanDir matches their path, and DateTime.MinValue marks every file as modified.
				foreach(CALRIBEX.Abstraction.Share s in m_Shares)
				{
					//only synch root
					if(s.ParentId == 0)
					{
						DirectoryInfo homeDir = new DirectoryInfo(s.Path);
						ScanDir(s, homeDir, ref library, DateTime.MinValue);
					}
				}
				this.UpdateDB(ref library);
				Response.Write("Sync Finished<br/>");
			}
			else
			{
				//First read in the existing database
				library = this.ReadDB();
				// ReadDB gives existing items their Ids, so rescanned files that match them become
				// updates, not inserts.
				Response.Write("DB Read<br/>");

				// Root shares are always rescanned from their own last sync time; an enabled child
				// share is rescanned directly only when its sync time is older than its parent's.
				foreach(CALRIBEX.Abstraction.Share s in m_Shares)
				{
					//If it's a root dir or (it's a child and it's been modified)
					if(s.ParentId == 0 || ((s.ParentId > 0 && s.Enabled) && s.Synched < GetShare(s.ParentId).Synched))
					{
						DirectoryInfo share = new DirectoryInfo(s.Path);
						ScanDir(s, share, ref library, s.Synched);
						Response.Write("Files in "+share.FullName+" Scanned<br/>");
					}
				}
				this.UpdateDB(ref library);
				Response.Write("DB Updated<br/>");
				this.CleanDB(ref library);
				Response.Write("DB Cleaned<br/>");
				Response.Write("Sync Finished<br/>");
			}

			using(CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				// Disabled shares keep their old DateSynched; this format is what
				// Convert.ToDateTime parses back at the top of Page_Load.
				db.Execute("UPDATE tblShares SET DateSynched = '{0}' WHERE ShareEnabled = 1", 
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			}
			System.Web.HttpResponse.RemoveOutputCacheItem("/Browse.aspx");
		}

		public void ClearDB()
		{
			using(CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				server.Execute("DELETE FROM tblTrack;" + 
					"DELETE FROM tblAlbum;" + 
					"DELETE FROM tblArtist;" + 
					"DELETE FROM tblHistory;" + 
					"DELETE FROM tblPlaylistTrack;" + 
					"DELETE FROM tblPlaylist;" + 
					"DELETE FROM tblPlaylistShared");
			}
		}

		/// <summary>
		/// The three result sets must stay in artist, album, track order, because AddAlbum and
		/// AddTrack find the parent by Id among items already added.
		/// </summary>
		public CALRIBEX.Abstraction.Library ReadDB()
		{
			CALRIBEX.Abstraction.Library library = new CALRIBEX.Abstraction.Library();

			using(CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				using(SqliteDataReader dr = server.GetDataReader("SELECT * FROM tblArtist;SELECT * FROM tblAlbum;SELECT * FROM tblTrack"))
				{
					while(dr.Read())
					{
						int artistId = Convert.ToInt32(dr["ArtistId"]);
						string artistName = dr["ArtistName"].ToString();
						string artistGenre = dr["ArtistGenre"].ToString();
						library.AddArtist(new CALRIBEX.Abstraction.Artist(artistId, artistName, artistGenre));
					}

					if(dr.NextResult())
					{
						while(dr.Read())
						{
							int artistId = Convert.ToInt32(dr["ArtistId"]);
							int albumId = Convert.ToInt32(dr["AlbumId"]);
							string albumName = dr["AlbumName"].ToString();
							int releaseYear = Convert.ToInt32(dr["AlbumReleaseYear"]);

							library.AddAlbum(artistId,
								new CALRIBEX.Abstraction.Album(albumId, albumName, "", releaseYear));
						}
					}

					if(dr.NextResult())
					{
						while(dr.Read())
						{
							int artistId = Convert.ToInt32(dr["ArtistId"]);
							int albumId = Convert.ToInt32(dr["AlbumId"]);
							int trackId = Convert.ToInt32(dr["TrackId"]);
							int trackNum = Convert.ToInt32(dr["TrackNumber"]);
							string trackName = dr["TrackName"].ToString();
							string trackArtist = dr["TrackArtist"].ToString();
							string trackFile = dr["TrackFile"].ToString();
							int trackDuration = Convert.ToInt32(dr["TrackDuration"]);
							int trackRating = Convert.ToInt32(dr["TrackRating"]);
							int trackPlayCount = Convert.ToInt32(dr["TrackPlayCount"]);
							int shareId = Convert.ToInt32(dr["ShareId"]);

							library.AddTrack(artistId, albumId, 
								new CALRIBEX.Abstraction.Track(trackId, trackNum, trackName, trackArtist, trackFile, trackDuration, trackRating, trackPlayCount, shareId));
						}
					}
				}
			}

			return library;
		}

		/// <summary>
		/// A recursive function that proceeds to scan and add/update all the files in a directory
		/// </summary>
		/// <param name="d">The directory to scan</param>
		/// <param name="library">The library to update</param>
		/// <param name="lastScan">The last time the dir was scanned so we check for modified files</param>
		public void ScanDir(CALRIBEX.Abstraction.Share share, DirectoryInfo d, ref CALRIBEX.Abstraction.Library library, DateTime lastScan)
		{
			int shareId = share.Id;

			// The modified check gates only this directory's files; subdirectories are always
			// recursed, since they may have changed on their own.
			if(DirectoryIsModified(d, lastScan))
			{
				Response.Write("Scanning directory: " + d.Name + "<br/>");
				TagLib.File tags = null;

				FileInfo[] files = d.GetFiles();

				// Tracks take the share's id unless this directory is itself an enabled child
				// share; a disabled one ends the whole branch, subdirectories included.
				foreach(CALRIBEX.Abstraction.Share s in m_Shares)
				{
					//If it's a child and the path matches ours, use it's id
					if(s.ParentId != 0 && s.Path == d.FullName)
					{
						if(s.Enabled == false)
						{
							return;
						}
						shareId = s.Id;
						break;
					}
				}

				//Scan for music files
				int trackNumCounter = 0;
				// Files with no tag track number get the counter instead: the third readable music
				// file in a directory gets 2, and unreadable files do not advance it.
				foreach(FileInfo f in files)
				{
					if(f.Extension.Equals(".mp3", StringComparison.CurrentCultureIgnoreCase) ||
						f.Extension.Equals(".wma", StringComparison.CurrentCultureIgnoreCase))
					{
						//Abstraction vars
						string artistName;
						string trackArtist = "";
						string artistGenre;
						string albumName;
						int albumReleaseYear;
						string trackName;
						int trackNumber;
						int trackDuration;
						bool modified;

						try
						{
							tags = TagLib.File.Create(f.FullName);
						}
						catch
						{
							Response.Write("Error reading file: " + f.FullName + "<br/>");
							continue;
						}

						// When the album artist is set and differs, ignoring case, from the
						// cleaned performer, it becomes the artist and the performer is kept as
						// track artist; e.g. performer 'jay' on an album by 'various' gives
						// 'Various' and 'Jay'.
						artistName = this.FixThe(tags.Tag.FirstPerformer);
						if(!String.IsNullOrEmpty(tags.Tag.FirstAlbumArtist) && tags.Tag.FirstAlbumArtist.ToLower() != artistName.ToLower())
						{
							artistName = this.FixThe(tags.Tag.FirstAlbumArtist);
							trackArtist = this.FixThe(tags.Tag.FirstPerformer);
						}
						artistGenre = tags.Tag.FirstGenre;

						albumName = this.FixThe(tags.Tag.Album);
						albumReleaseYear = Convert.ToInt32(tags.Tag.Year);

						trackName = tags.Tag.Title;
						// Fallback title from the file name: 'My_Song.mp3' gives 'My Song'.
						if(String.IsNullOrEmpty(trackName))
						{
							trackName = Path.GetFileNameWithoutExtension(f.Name).Trim();
							trackName = trackName.Replace("_"," ");
						}
						trackNumber = Convert.ToInt32(tags.Tag.Track);
						if(trackNumber <= 0)
						{
							trackNumber = trackNumCounter;
						}
						trackDuration = 0;
						try{ trackDuration = Convert.ToInt32(tags.Properties.Duration.TotalSeconds); }catch{}

						// Library.AddTrack refreshes an existing album or track only when its file
						// was written after lastScan.
						modified = (f.LastWriteTime > lastScan);

						// Items start with Id 0; Library.AddTrack keeps matching existing ones
						// instead, so Id 0 remains only on new items that UpdateDB must insert.
						library.AddTrack(
							new CALRIBEX.Abstraction.Artist(0, artistName, artistGenre),
							new CALRIBEX.Abstraction.Album(0, albumName, "", albumReleaseYear),
							new CALRIBEX.Abstraction.Track(0, trackNumber, trackName, trackArtist, f.FullName, trackDuration, 0, 0, shareId),
							modified);

						trackNumCounter++;
					}
				}
			}

			//Scan for directories
			DirectoryInfo[] dirs = d.GetDirectories("*.*");
			foreach(DirectoryInfo sd in dirs)
			{
				ScanDir(share, sd, ref library, lastScan);
			}
		}

		/// <summary>
		/// New items (Id 0) are inserted and dirty ones updated; each album's track statements are
		/// gathered into one transaction string, run only if some track is new or dirty. Cover
		/// images are looked for only among those tracks.
		/// </summary>
		public void UpdateDB(ref CALRIBEX.Abstraction.Library library)
		{
			StringBuilder sb = new StringBuilder();
			using(CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				foreach(CALRIBEX.Abstraction.Artist a in library.Artists)
				{
					if(a.Id == 0 || a.IsDirty)
					{
						Response.Write("Writing to DB - Artist:" + a.Name + "<br/>");
					}
					try
					{
						// SELECT last_insert_rowid() follows the insert, and the Execute result
						// becomes the Id that the album inserts use as ArtistId.
						if(a.Id == 0)
						{
							a.Id = server.Execute("INSERT INTO tblArtist(ArtistName, ArtistGenre) " +
							           "VALUES('{0}', '{1}');SELECT last_insert_rowid()",
							           a.Name,
							           a.Genre);
						}
						else if(a.IsDirty)
						{
							server.Execute("UPDATE tblArtist SET ArtistName = '{0}', ArtistGenre = '{1}' " +
							           "WHERE ArtistId = {2}",
							           a.Name,
							           a.Genre,
							           a.Id);
						}
					}
					catch
					{
						Response.Write("Error updating artist: " + a.Name + "<br/>");
					}
					// A failed insert leaves Id 0, so this artist's albums are skipped.
					if(a.Id == 0)
					{
						continue;
					}

					foreach(CALRIBEX.Abstraction.Album b in a.Albums)
					{
						bool foundCover = false;

						try
						{
							if(b.Id == 0)
							{
								// AlbumHasCover starts at 0 and is set to 1 below once a cover
								// file is saved.
								b.Id = server.Execute("INSERT INTO tblAlbum(ArtistId, AlbumName, AlbumReleaseYear, AlbumHasCover) " +
									   "VALUES({0}, '{1}', {2}, {3});SELECT last_insert_rowid()",
									   a.Id,
									   b.Name,
									   b.ReleaseYear,
									   0);
							}
							else if(b.IsDirty)
							{
								server.Execute("UPDATE tblAlbum SET AlbumName = '{0}', AlbumReleaseYear = {1} " +
									   "WHERE AlbumId = {2}",
									   b.Name,
									   b.ReleaseYear,
									   b.Id);
							}
						}
						catch
						{
							Response.Write("Error updating album: " + b.Name + "<br/>");
						}

						sb = new StringBuilder("BEGIN TRANSACTION;");
						bool isDirty = false;
						foreach(CALRIBEX.Abstraction.Track t in b.Tracks)
						{
							if(t.Id == 0)
							{
								sb.Append(server.ToSqliteCommandString(
								   "INSERT INTO tblTrack(ArtistId, AlbumId, TrackName, TrackArtist, TrackFile, TrackDuration, TrackPlayCount, TrackNumber, ShareId) " +
								   "VALUES({0}, {1}, '{2}', '{3}', '{4}', {5}, {6}, {7}, {8});",
								   true,
								   a.Id,
								   b.Id,
								   t.Name,
								   t.TrackArtist,
								   t.FilePath,
								   t.Duration,
								   t.PlayCount,
								   t.Number,
								   t.ShareId));
							}
							else if(t.IsDirty)
							{
								sb.Append(server.ToSqliteCommandString(
								  	"UPDATE tblTrack SET TrackName = '{0}', TrackArtist = '{1}', TrackFile = '{2}', TrackDuration = {3}, TrackNumber = {4}, ShareId = {5} WHERE TrackId = {6};",
  									true,
									t.Name,
									t.TrackArtist,
									t.FilePath,
									t.Duration,
									t.Number,
									t.ShareId,
									t.Id));
							}

							if(t.Id == 0 || t.IsDirty)
							{
								isDirty = true;

								//Check for album cover
								if(!foundCover)
								{
									TagLib.File tags = null;
									try
									{
										tags = TagLib.File.Create(t.FilePath);
									}
									catch
									{
										// An unreadable file only skips the cover search; its SQL
										// is already in the batch.
										continue;
									}
									// The first embedded picture is re-saved as JPEG at
									// Cache/Covers/<albumId>.jpg; if decoding fails, folder.jpg is
									// tried.
									if(tags.Tag.Pictures.Length > 0)
									{
										try
										{
											byte[] bImage = tags.Tag.Pictures[0].Data.Data;
											using(System.IO.MemoryStream ms = new System.IO.MemoryStream(bImage))
											using(System.Drawing.Bitmap image = new System.Drawing.Bitmap(ms))
											{
											  image.Save(Server.MapPath("Cache" + System.IO.Path.DirectorySeparatorChar + "Covers" + System.IO.Path.DirectorySeparatorChar + b.Id + ".jpg"), 
												  System.Drawing.Imaging.ImageFormat.Jpeg);
												foundCover = true;
											}
										}
										catch
										{
										}
									}
									if(!foundCover)
									{
										// For example, a track at /music/a/song.mp3 looks for
										// /music/a/folder.jpg.
										int lastSlash = t.FilePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
										string artPath = t.FilePath.Substring(0, lastSlash).TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar });
										artPath = artPath + System.IO.Path.DirectorySeparatorChar + "folder.jpg";

										if(System.IO.File.Exists(artPath))
										{
											try
											{
												System.IO.File.Copy(artPath, Server.MapPath("Cache" + System.IO.Path.DirectorySeparatorChar + "Covers" + System.IO.Path.DirectorySeparatorChar + b.Id + ".jpg"), true);
												foundCover = true;
											}
											catch
											{
											}
										}
									}
								}
							}
						}

						// A failed batch is reported with the database message, and the next album
						// still runs.
						if(isDirty)
						{
							sb.Append("COMMIT TRANSACTION;");
							try
							{
								server.Execute(sb.ToString());
							}
							catch (Exception e)
							{
								Response.Write("Error updating tracks for album: " + b.Name + "<br/>" + e.Message + "<br/>");
							}

							if(foundCover)
							{
								server.Execute("UPDATE tblAlbum SET AlbumHasCover = 1 WHERE AlbumId = " + b.Id);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Each new or dirty track's path is searched for with FindCopy; an entry for the same file
		/// under another artist or album name, as left by retagging, is flagged Delete. Then rows
		/// for flagged tracks and tracks whose file is gone are deleted by TrackId.
		/// </summary>
		private void CleanDB(ref CALRIBEX.Abstraction.Library library)
		{
			//Cleanup duplicate tracks

			foreach (CALRIBEX.Abstraction.Artist a in library.Artists)
			{
				foreach (CALRIBEX.Abstraction.Album b in a.Albums)
				{
					foreach (CALRIBEX.Abstraction.Track t in b.Tracks)
					{
						if (t.IsDirty || t.Id == 0)
						{
							CALRIBEX.Abstraction.Track trackCopy = library.FindCopy(a, b, t);
							if (trackCopy != null)
							{
								trackCopy.Delete = true;
							}
						}
					}
				}
			}

			using (CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				foreach (CALRIBEX.Abstraction.Artist a in library.Artists)
				{
					foreach (CALRIBEX.Abstraction.Album b in a.Albums)
					{
						foreach (CALRIBEX.Abstraction.Track t in b.Tracks)
						{
							//check if file exists
                            if (!System.IO.File.Exists(t.FilePath) || t.Delete)
							{
								server.Execute("DELETE FROM tblTrack WHERE TrackId = {0}", t.Id);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Checks if a directory has been modified since the date passed
		/// </summary>
		/// <param name="dir">The directory to check</param>
		/// <param name="date">The date to check against</param>
		private bool DirectoryIsModified(DirectoryInfo dir, DateTime date)
		{
			// Only when the directory's own write time is not newer does the SynchCheckFiles
			// setting matter: if it parses as true each file's time is checked, catching in-place
			// edits; Boolean.Parse throws if it is missing or not true/false.
			bool modified = false;

			if(dir.LastWriteTime > date)
			{
				modified = true;
			}
			else if(Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["SynchCheckFiles"]))
			{
				FileInfo[] files = dir.GetFiles();
				foreach(FileInfo fi in files)
				{
					if(fi.LastWriteTime > date)
					{
						modified = true;
						break;
					}
				}
			}

			return modified;
		}

		/// <summary>
		/// Trims, moves a leading 'the ' to the end, and capitalizes each word of two or more
		/// letters, lowercasing the rest; the listed lowercase short words stay as they are unless
		/// first, and one-letter words pass through. 'the rolling stones' becomes 'Rolling Stones,
		/// The'; null or empty gives ''.
		/// </summary>
		private string FixThe(string name)
		{
			if(String.IsNullOrEmpty(name))
			{
				return "";
			}

			name = name.Trim();

			//move The to the end of the string (if it exists)
			if(name.StartsWith("the ", StringComparison.CurrentCultureIgnoreCase) && name.Length > 4)
			{
				name = name.Remove(0, 4);
				name = name.Trim();
				name = name + ", The";
			}

			//Capitalize first letter of each word - and do a bit of formatting (no caps in the middle of a word, except for Bands like U2 and ZZ Top)
			string[] words = name.Split(' ');
			name = "";
			for(int i=0; i<words.Length; i++)
			{
				//Make sure this 'word' isn't part of a band name (like 'ZZ', 'U2', etc)
				if(words[i].Length > 1)
				{
					//make sure this isn't a short keyword
					if((words[i] == "and" || words[i] == "of" || words[i] == "the" || words[i] == "as" || words[i] == "with" || words[i] == "or" || words[i] == "us") && i != 0)
					{
						name = name + words[i] + " ";
					}
					else
					{
						string rest = words[i].ToLower();

						name = name + words[i].Substring(0, 1).ToUpper() + rest.Substring(1) + " ";
					}
				}
				else
				{
					name = name + words[i] + " ";
				}
			}

			return name.Trim();
		}

		private CALRIBEX.Abstraction.Share GetShare(int id)
		{
			for(int i=0; i<m_Shares.Count; i++)
			{
				if(m_Shares[i].Id == id)
				{
					return m_Shares[i];
				}
			}

			return null;
		}
	}
}
