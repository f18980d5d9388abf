using System;
using System.Collections.Generic;

namespace CALRIBEX.Abstraction
{
	/// <summary>
	/// Represents a brief overview of the library - only the tags
	/// </summary>
	public class Library
	{
		/// <summary>
		/// Artists hands out this list itself, so entries added through it skip the IsDirty marking
		/// done by AddTrack.
		/// </summary>
		private List<Artist> m_Artists;
		public List<Artist> Artists
		{
			get { return m_Artists; }
		}

		public Library()
		{
			this.m_Artists = new List<Artist>();
		}

		/// <summary>
		/// Adds an artist to the library
		/// </summary>
		/// <param name="artist"></param>
		public void AddArtist(Artist artist)
		{
			this.m_Artists.Add(artist);
		}

		/// <summary>
		/// Adds an album to an artist
		/// </summary>
		/// <param name="artistId">The Id of the artist to add the album to</param>
		/// <param name="album">The album to add</param>
		public void AddAlbum(int artistId, Album album)
		{
			// The artist must already be present; Find returns null otherwise and the next line
			// throws.
			Artist a = this.m_Artists.Find(delegate(Artist artist) { return artist.Id == artistId; } );

			a.Albums.Add(album);
		}

		/// <summary>
		/// Adds a track to an album of an artist
		/// </summary>
		/// <param name="artistId">The Id of the artist the album belongs to</param>
		/// <param name="albumId">The Id of the album to add this track to</param>
		/// <param name="track">The track to add</param>
		public void AddTrack(int artistId, int albumId, Track track)
		{
			// Artist and album must both exist, matched by Id, or a null is dereferenced.
			Artist a = this.m_Artists.Find(delegate(Artist artist) { return artist.Id == artistId; } );
			Album b = a.Albums.Find(delegate(Album album) { return album.Id == albumId; } );
			b.Tracks.Add(track);
		}

		/// <summary>
		/// Add a single tack - this function will add the artist, album and track if it doesn't find them
		/// </summary>
		/// <param name="artist">The artist who has written the track</param>
		/// <param name="album">The album this track is on</param>
		/// <param name="track">The track</param>
		public Artist AddTrack(Artist artist, Album album, Track track, bool modified)
		{
			//Find our artist
			Artist currentArtist = this.m_Artists.Find(delegate(Artist a) { return a.Name.Equals(artist.Name, StringComparison.CurrentCultureIgnoreCase); });

			//Find our album
			Album currentAlbum = null;
			// Artists are matched by name, ignoring case under the current culture, never by Id.
			if(currentArtist != null)
			{
				//Update artist info if we DIDN'T just write to it (prevent multiple writes to the account)
				if(!currentArtist.IsDirty)
				{
					currentArtist.CopyDataFrom(artist);
					currentArtist.IsDirty = true;
				}

				//The album doesn't belong to the artist yet
				currentAlbum = currentArtist.Albums.Find(delegate(Album a) { return a.Name.Equals(album.Name, StringComparison.CurrentCultureIgnoreCase); });
				if(currentAlbum == null)
				{
					// The caller's album object itself is stored, so later changes to it show in
					// the library.
					currentAlbum = album;
					currentAlbum.IsDirty = true;
					currentArtist.Albums.Add(currentAlbum);
				}
				else if(modified && !currentAlbum.IsDirty)
				{
					currentAlbum.CopyDataFrom(album);
					currentAlbum.IsDirty = true;
				}
			}
			else
			{
				currentArtist = artist;
				currentArtist.IsDirty = true;

				currentAlbum = album;
				currentAlbum.IsDirty = true;
				currentArtist.Albums.Add(currentAlbum);

				this.m_Artists.Add(currentArtist);
			}

			//Find our track
			Track currentTrack = currentAlbum.Tracks.Find(delegate(Track t) { return (t.Duration == track.Duration && (t.Name.Equals(track.Name, StringComparison.CurrentCultureIgnoreCase) || t.Number == track.Number)); });
			//Only match duration + name or duration + number - Duration is a LOT more reliable than name/number since people are very lax with names and numbers
			if (currentTrack == null)
			{
				currentTrack = track;
				currentTrack.IsDirty = true;
				currentAlbum.Tracks.Add(currentTrack);
			}
			else if (modified && !currentTrack.IsDirty)
			{
				//Find and Update
				currentTrack.CopyDataFrom(track);
				currentTrack.IsDirty = true;
			}

			return artist;
		}

		/// <summary>
		/// Returns the first track with the same file path but under another artist or album name,
		/// or null. Names compare case-sensitively here.
		/// </summary>
		public Track FindCopy(Artist artistOrg, Album albumOrg, Track trackOrg)
		{
			foreach (Artist a in this.m_Artists)
			{
				foreach (Album b in a.Albums)
				{
					foreach (Track t in b.Tracks)
					{
						if (trackOrg.FilePath == t.FilePath)
						{
							if (artistOrg.Name != a.Name || albumOrg.Name != b.Name)
							{
								return t;
							}
						}
					}
				}
			}

			return null;
		}
	}
}
