using System;
using System.Data.SqlClient;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.IO;
using CALRIBEX.DB;
using CALRIBEX.DB.Access;

namespace CALRIBEX
{
	public class Upgrade : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			string currentVersion = "1.0";
			if (ConfigurationManager.AppSettings["CurrentVersion"] != null)
			{
				currentVersion = ConfigurationManager.AppSettings["CurrentVersion"];
			}

			Response.Write("<html><body>Found version " + currentVersion + " of M.O.M<br/>");

			// calculate version as a number
			double versionNumber = 1;
			if (currentVersion.StartsWith("1.0.5"))
			{
				versionNumber = 1.05;
			}
			else if (currentVersion.StartsWith("1.1.0"))
			{
				versionNumber = 1.1;
			}
            else if (currentVersion.StartsWith("1.1.1"))
            {
                versionNumber = 1.11;
            }

			// for easy writing of config settings
			System.Configuration.Configuration webConfig = WebConfigurationManager.OpenWebConfiguration("~/"); 

			using (CALRIBEX.DB.Access.SqliteServer db = new CALRIBEX.DB.Access.SqliteServer("Default", true))
			{
				#region 1.05 -> 1.1
				if (versionNumber < 1.05)
				{
					// upgrade to 1.05

					using (Mono.Data.Sqlite.SqliteDataReader rdr = db.GetDataReader("select * from sqlite_master where type = 'table' and name = 'tblHistory'"))
					{
						// Reading sqlite_master first means the history table is created only when
						// it is absent.
						if (!rdr.Read())
						{
							// create history table
							db.Execute(@"CREATE TABLE tblHistory(
								UserId INTEGER,
								TrackId INTEGER,
								DatePlayed DATETIME DEFAULT CURRENT_TIMESTAMP
							)");
						}
					}
				}
				if (versionNumber < 1.1)
				{
					// upgrade to 1.1

					// prepare text encryption

					// generate key
					Rijndael algoritme = Rijndael.Create();
					algoritme.GenerateKey();
					algoritme.GenerateIV();

					// for easy writing of config settings
					webConfig = WebConfigurationManager.OpenWebConfiguration("~/"); 
					webConfig.AppSettings.Settings.Add("RijndaelKey", Convert.ToBase64String(algoritme.Key));
					webConfig.AppSettings.Settings.Add("RijndaelIV", Convert.ToBase64String(algoritme.IV));

					// set new settings version
					webConfig.AppSettings.Settings.Add("CurrentVersion", "1.1.0");

					// set new settings
					webConfig.AppSettings.Settings.Add("EnableShareSwitching", "true");
					webConfig.AppSettings.Settings.Add("SynchCheckFiles", "false");
					webConfig.AppSettings.Settings.Add("SharedRemoveTrack", "Played");
					webConfig.AppSettings.Settings.Add("SharedRemoveTrackTime", "60");
					webConfig.AppSettings.Settings.Add("OutputCache", "true");
					webConfig.AppSettings.Settings.Add("OutputCacheTime", "12");

					try
					{
						// The block's keys are saved before any schema change; if the write fails,
						// the message is shown and Response.End stops the request here.
						webConfig.Save();
						MonoConfig.Reload();
					}
					catch
					{
						Response.Write("Unable to write to web.config. Please make sure the local IISWPG account (win 2003) or ASPNET account (other) has writing access to it.");
						Response.End();
					}

					// remove old delete trigger
					try
					{
						// The drop may fail because the trigger may not exist yet, so the error is
						// ignored.
						db.Execute("DROP TRIGGER DurationDelete");
					}
					catch
					{
						// do not write out message, might not actually be in db in first place
					}

					// create delete trigger
					db.Execute(@"CREATE TRIGGER DurationDelete AFTER DELETE ON tblTrack
					BEGIN
						UPDATE tblAlbum SET AlbumDuration = (AlbumDuration - old.TrackDuration) WHERE AlbumId = old.AlbumId;
						UPDATE tblArtist SET ArtistDuration = (ArtistDuration - old.TrackDuration) WHERE ArtistId = old.ArtistId;
						DELETE FROM tblHistory WHERE TrackId = old.TrackId;					
						DELETE FROM tblAlbum WHERE tblAlbum.AlbumId = old.AlbumId AND AlbumId NOT IN (SELECT AlbumId FROM tblTrack WHERE tblTrack.AlbumId = old.AlbumId);					
						DELETE FROM tblArtist WHERE tblArtist.ArtistId = old.ArtistId AND ArtistId NOT IN (SELECT ArtistId FROM tblTrack WHERE tblTrack.ArtistId = old.ArtistId);
					END");

					// create shared playlist
					db.Execute(@"CREATE TABLE tblPlaylistShared(
					UserName TEXT,
					TrackId INTEGER,
					TrackName TEXT,
					AlbumId INTEGER,
					ArtistId INTEGER,
					ArtistName TEXT,
					DateAdded DATETIME DEFAULT CURRENT_TIMESTAMP
					)");

					// create bookmarks
					db.Execute(@"CREATE TABLE tblBookmark(
					BookmarkId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
					UserId INTEGER NOT NULL,
					BookmarkUrl TEXT COLLATE NOCASE NOT NULL,
					BookmarkName TEXT NOT NULL,
					BookmarkCategory INTEGER NOT NULL DEFAULT((1)),
					BookmarkIsRss INTEGER NOT NULL DEFAULT((0)),
					BookmarkIsRssDefault INTEGER NOT NULL DEFAULT((0))
					)");

					// create shares table
					db.Execute(@"CREATE TABLE tblShares(
					ShareId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
					ShareParentId INTEGER NOT NULL DEFAULT((0)),
					ShareName TEXT COLLATE NOCASE NOT NULL,
					ShareDirectory TEXT NOT NULL,
					SharePriority INTEGER NOT NULL DEFAULT((10)),
					ShareEnabled INTEGER NOT NULL DEFAULT((1)),
					DateSynched DATETIME
					)");

					// update track to include share
					db.Execute("ALTER TABLE tblTrack ADD COLUMN ShareId INTEGER NOT NULL DEFAULT((1))");

					// get share from sys table
					string sharePath = "";
					// lastSync stays MinValue when tblSys has no sync date. newShareId stays 1
					// when no path is found, which matches the ShareId column default.
					DateTime lastSync = DateTime.MinValue;
					int newShareId = 1;

					using(Mono.Data.Sqlite.SqliteDataReader rdr = db.GetDataReader("SELECT * FROM tblSys"))
					{
						if(rdr.Read())
						{
							sharePath = (string)rdr["FilePath"];
							if(rdr["LastSyncDate"] != DBNull.Value)
							{
								lastSync = Convert.ToDateTime(rdr["LastSyncDate"]);
							}
						}
					}

					// create the default share from the old settings
					if(sharePath != "")
					{
						// Single quotes in the path are doubled to keep the SQL literal intact.
						// The statement ends with SELECT last_insert_rowid(), and Execute's return
						// value is kept as the share id used for every track.
						newShareId = db.Execute(
							"INSERT INTO tblShares(ShareName, ShareDirectory, DateSynched) VALUES('{0}', '{1}', '{2}');SELECT last_insert_rowid()",
							"Default", 
							sharePath.Replace("'", "''"), 
							lastSync.ToString("yyyy-MM-dd HH:mm:ss"));
					}

					// update track
					db.Execute("UPDATE tblTrack SET ShareId = {0}", newShareId);

					// remove sys table
					db.Execute("DROP TABLE tblSys");

					// update track, artist, album tables
					db.Execute(@"ALTER TABLE tblArtist ADD COLUMN ArtistWiki TEXT;
								ALTER TABLE tblArtist ADD COLUMN IsActive INTEGER NOT NULL DEFAULT ((1));
								ALTER TABLE tblAlbum ADD COLUMN IsActive INTEGER NOT NULL DEFAULT ((1));
								ALTER TABLE tblTrack ADD COLUMN TrackDisabled INTEGER NOT NULL DEFAULT((0));
								ALTER TABLE tblUser ADD COLUMN UserPasswordCrypt TEXT NOT NULL DEFAULT('');
								ALTER TABLE tblUser ADD COLUMN UserSalt TEXT NOT NULL DEFAULT('');
								ALTER TABLE tblUser ADD COLUMN Theme TEXT NOT NULL DEFAULT('green');
								ALTER TABLE tblUser ADD COLUMN LastFmPasswordCrypt TEXT;
					");

					// artist name unique
					db.Execute(@"CREATE UNIQUE INDEX [idxArtistName] ON [tblArtist] ([ArtistName] COLLATE NOCASE);
								CREATE INDEX [idxTrackName] ON [tblTrack] ([TrackName] COLLATE NOCASE);
								CREATE INDEX [idxTrackArtist] ON [tblTrack] ([TrackArtist] COLLATE NOCASE);
								CREATE INDEX [idxTrackFile] ON [tblTrack] ([TrackFile])");

					// update password

					using (Mono.Data.Sqlite.SqliteDataReader rdr = db.GetDataReader("SELECT UserId, UserName, UserPassword, LastFmPassword FROM tblUser"))
					{
						// Each user's plain password is replaced by a salted form and its salt. A
						// stored LastFm password is encrypted with the key generated above, and
						// both plain columns are then emptied. A null LastFm password stores "" in
						// the encrypted column.
						while (rdr.Read())
						{
							string salt = "";
							string pw = CALRIBEX.DB.MOMDB.GetSaltedPassword((string)rdr["UserPassword"], null, out salt);

							string lastfmpw = "";
							if (rdr["LastFmPassword"] != DBNull.Value)
							{
								lastfmpw = CALRIBEX.DB.MOMDB.EncryptRijndael((string)rdr["LastFmPassword"], algoritme.Key, algoritme.IV);
							}

							db.Execute("UPDATE tblUser SET UserPasswordCrypt = '{0}', UserSalt = '{1}', UserPassword = '', LastFmPasswordCrypt = '{2}', LastFmPassword = '' WHERE UserId = {3}", pw, salt, lastfmpw, rdr["UserId"].ToString());
						}
					}
				}
                #endregion

                #region 1.1 -> 1.1.1
                // This step can be rerun: an ADD COLUMN error whose message contains "duplicate"
                // or "exists" is ignored, other errors are rethrown, and the index uses IF NOT
                // EXISTS.
                if (versionNumber < 1.11)
                {
                    // upgrade to 1.1.1

                    try
                    {
                        db.Execute("ALTER TABLE tblTrack ADD COLUMN TrackLyric TEXT COLLATE NOCASE;");
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.IndexOf("duplicate") == -1 && ex.Message.IndexOf("exists") == -1)
                        {
                            throw ex;
                        }
                    }
                    db.Execute("CREATE INDEX IF NOT EXISTS idxTrackLyric ON tblTrack (TrackLyric COLLATE NOCASE)");

                    // CacheLyrics is added only when missing, so an existing value is kept.
                    if (webConfig.AppSettings.Settings["CacheLyrics"] == null)
                    {
                        webConfig.AppSettings.Settings.Add("CacheLyrics", "true");
                    }
                }
                #endregion
			}

            // setting write etc.
            webConfig.AppSettings.Settings["CurrentVersion"].Value = "1.1.1.0";
            // Saves the version set just above together with any CacheLyrics key; on failure the
            // message is written and the request ends before "Upgrade complete".
            try
            {
                webConfig.Save();
                MonoConfig.Reload();
            }
            catch
            {
                Response.Write("Unable to write to web.config. Please make sure the local IISWPG account (win 2003) or ASPNET account (other) has writing access to it.");
                Response.End();
            }

			Response.Write("Upgrade complete</body></html>");
		}
	}
}
