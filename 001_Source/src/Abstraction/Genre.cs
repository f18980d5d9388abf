/*
 * Holds a genre's name, artist count and total duration in seconds, all fixed at construction, and
 * formats that duration for display.
 */
using System;

using CALRIBEX.DB;
using Mono.Data.Sqlite;

namespace CALRIBEX.Abstraction {
public class Genre {
	private string m_Name;
	private int m_ArtistCount;
	private int m_Duration;

	public string Name {
		get { return m_Name; }
	} // Name

	public int ArtistCount {
		get { return m_ArtistCount; }
	} // ArtistCount

	public int Duration {
		get { return m_Duration; }
	} // Duration

	/// <summary>
	/// Builds [DD:][HH:]MM:SS from the seconds, and shows hours whenever days appear. Example: 3725
	/// gives "01:02:05" and 125 gives "02:05".
	/// </summary>
	public string DurationString {
		get {
			TimeSpan ts = TimeSpan.FromSeconds( m_Duration );
			string s = "";

			s = ts.Days > 0 ? ts.Days.ToString().PadLeft( 2, '0' ) + ":" : "";
			s += ts.Hours > 0 || ts.Days > 0 ? ts.Hours.ToString().PadLeft( 2, '0' ) + ":" : "";
			s += ts.Minutes.ToString().PadLeft( 2, '0' ) + ":";
			s += ts.Seconds.ToString().PadLeft( 2, '0' );

			return s;
		} // get
	}

	public Genre( string name, int artistCount, int duration ) {
		m_Name = name;
		m_ArtistCount = artistCount;
		m_Duration = duration;
	} // Genre

} // class Genre

} // namespace CALRIBEX.Abstraction
