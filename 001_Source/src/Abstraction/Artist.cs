/*
 * Models an artist with id, name, genre and an optional total duration in seconds, plus album and
 * related-artist lists that both constructors create empty and that callers fill through the
 * exposed list references. IsDirty is a flag for callers to set and read, and nothing in this
 * class changes it. CopyDataFrom updates this artist from another one, keeping the current name
 * unless the other name has text but always taking the other genre.
 */
using System;
using System.Collections.Generic;

namespace CALRIBEX.Abstraction
{
	public class Artist
	{
        private int m_Id;
        private string m_Name;
		private string m_Genre;
		private int m_Duration;
		
        private List<Album> m_Albums;
        private List<Artist> m_Related;
        private bool m_IsDirty;

        #region Properties
        public int Id
		{
			get { return this.m_Id; }
			set { this.m_Id = value; }
		}

        public string Name
        {
            // A null or empty stored name comes back as "", so callers never get null from Name.
            get { if (string.IsNullOrEmpty(this.m_Name)) return ""; return this.m_Name; }
        }

		public string Genre
		{
			get { return this.m_Genre; }
		}

        public List<Album> Albums
        {
            get { return this.m_Albums; }
        }

        public List<Artist> Related
        {
            get { return this.m_Related; }
        }

        public bool IsDirty
        {
            get { return this.m_IsDirty; }
            set { this.m_IsDirty = value; }
        }

		public int Duration
		{
			get { return m_Duration; }
		}
		
		public string DurationString
		{
			get
			{
				TimeSpan t = TimeSpan.FromSeconds(this.m_Duration);
				string time = "";
				// Days and hours appear only when needed, and hours are shown whenever days are.
				// For example, 65 gives "01:05", 3605 gives "01:00:05" and 90061 gives
				// "01:01:01:01".
				time = (t.Days > 0) ? t.Days.ToString().PadLeft(2, '0') + ":" : "";
				time += (t.Hours > 0 || t.Days > 0) ? t.Hours.ToString().PadLeft(2, '0') + ":" : "";
				time += t.Minutes.ToString().PadLeft(2, '0') + ":";
				time += t.Seconds.ToString().PadLeft(2, '0');
				return time;
			}
		}
        #endregion Properties

        public Artist(int id, string name, string genre)
        {
            this.m_Id = id;
            this.m_Name = name;
			this.m_Genre = genre;
            this.m_Albums = new List<Album>();
            this.m_Related = new List<Artist>();
        }

		/// <summary>
		/// The three-argument constructor leaves the duration at 0, which DurationString shows as
		/// "00:00".
		/// </summary>
		public Artist(int id, string name, string genre, int duration)
		{
			this.m_Id = id;
			this.m_Name = name;
			this.m_Genre = genre;
			this.m_Duration = duration;
			this.m_Albums = new List<Album>();
			this.m_Related = new List<Artist>();
		}

		public void CopyDataFrom(Artist artist)
		{
			// A name made only of spaces does not overwrite the current name, while the genre is
			// copied even when it is null.
			if (artist.Name != null && artist.Name.Trim() != "")
            {
                this.m_Name = artist.Name;
            }
			this.m_Genre = artist.Genre;
		}
	}
}
