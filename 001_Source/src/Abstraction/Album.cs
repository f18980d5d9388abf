/*
 * Holds one album's identity, name, cover, release year, duration in seconds and track list, plus
 * a flag for pending database updates. After construction only Id and IsDirty can be set directly;
 * name, year and cover change through CopyDataFrom, which merges values from another album.
 * DurationString formats the stored seconds for display.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections.Generic;

namespace CALRIBEX.Abstraction
{
    public class Album
    {
        private int m_Id;
        private string m_Name;
        private string m_CoverFront;
        private int m_ReleaseYear;
        /// <summary>
        /// Length in seconds; stays 0 when the four-argument constructor is used.
        /// </summary>
        private int m_Duration;
        private List<Track> m_Tracks;
        private bool m_IsDirty; //mark to update in the database

        public int Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        public string Name
        {
            get { return m_Name; }
        }

        public string CoverFront
        {
            get { return m_CoverFront; }
        }

        public int ReleaseYear
        {
            get { return m_ReleaseYear; }
        }

        public List<Track> Tracks
        {
            get { return m_Tracks; }
        }

        public int Duration
        {
            get { return m_Duration; }
        }

        public string DurationString
        {
            get
            {
                TimeSpan t = TimeSpan.FromSeconds(m_Duration);
                string dur = "";

                // Days and hours appear only when needed, but hours are kept once days are shown:
                // 3725 s gives 01:02:05, 125 s gives 02:05, and 90000 s gives 01:01:00:00.
                dur = t.Days > 0 ? t.Days.ToString().PadLeft(2, '0') + ":" : "";
                dur += t.Hours > 0 || t.Days > 0 ? t.Hours.ToString().PadLeft(2, '0') + ":" : "";
                dur += t.Minutes.ToString().PadLeft(2, '0') + ":";
                dur += t.Seconds.ToString().PadLeft(2, '0');
                
                return dur;
            }
        }

        public bool IsDirty
        {
            get { return m_IsDirty; }
            set { m_IsDirty = value; }
        }

        public Album(int id, string name, string coverFront, int releaseyear)
        {
            m_Id = id;
            m_Name = name;
            m_CoverFront = coverFront;
            m_ReleaseYear = releaseyear;

            m_Tracks = new List<Track>();
        }

        public Album(int id, string name, string coverFront, int releaseyear, int duration)
        {
            m_Id = id;
            m_Name = name;
            m_CoverFront = coverFront;
            m_ReleaseYear = releaseyear;

            m_Duration = duration;
            m_Tracks = new List<Track>();
        }

        public void CopyDataFrom(Album album)
        {
            // A null or blank name and a year of 0 or less leave the current values in place,
            // while the cover is always overwritten, so a null cover in the source clears this
            // one.
            if ((album.Name != null) && (album.Name.Trim() != ""))
            {
                m_Name = album.Name;
            }
            if (album.ReleaseYear > 0)
            {
                m_ReleaseYear = album.ReleaseYear;
            }
            m_CoverFront = album.CoverFront;
        }
    }
}
