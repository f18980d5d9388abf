/*
 * Holds one album as a row for list display: id, name, artist name, cover, release year and a
 * duration in seconds, all set by the constructor, with only Id writable afterwards.
 * DurationString turns the seconds into minutes and seconds, adding hours in front only when there
 * are any.
 */
using System;

namespace CALRIBEX.Abstraction
{
	public class AlbumListItem
	{
		private int m_Id;
		private string m_Name;
		private string m_ArtistName;
		private string m_CoverFront;
		private int m_ReleaseYear;
		private int m_Duration;
		
		
		public int Id
		{
			get { return this.m_Id; }
			set { this.m_Id = value; }
		}


		public string Name
		{
			get { return this.m_Name; }
		}

		public string ArtistName
		{
			get { return m_ArtistName; }
		}
		
		public string CoverFront
		{
			get { return this.m_CoverFront; }
		}

		public int ReleaseYear
		{
			get { return this.m_ReleaseYear; }
		}

		public int Duration
		{
			get { return this.m_Duration; }
		}
		
		public string DurationString
		{
			get
			{
				TimeSpan t = TimeSpan.FromSeconds(this.m_Duration);
				// Minutes and seconds are zero-padded to two digits but hours are not, so 125
				// seconds gives "02:05" and 3725 seconds gives "1:02:05".
				return ((t.Hours > 0) ? t.Hours + ":" : "") + ((t.Minutes < 10) ? "0" : "") + t.Minutes + ":" + ((t.Seconds < 10) ? "0" : "") + t.Seconds;
			}
		}
		
		
		public AlbumListItem(int id, string name, string artistName, string coverFront, int releaseyear, int duration)
		{
			this.m_Id = id;
			this.m_Name = name;
			this.m_ArtistName = artistName;
			this.m_CoverFront = coverFront;
			this.m_ReleaseYear = releaseyear;
			this.m_Duration = duration;
		}	
	}
}
