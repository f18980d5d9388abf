/*
 * Models a track row and a richer list row. Track carries file, rating, play count and share data,
 * plus the settable Lyric, IsDirty and Delete values. CopyDataFrom merges newer data from another
 * Track into an existing one. TrackListItem extends Track with artist, album, cover and date-added
 * fields for list display.
 */
using System;

using CALRIBEX.DB;
using Mono.Data.Sqlite;

namespace CALRIBEX.Abstraction {
public class Track {
	private int m_Id;
	private string m_Name;
	private string m_TrackArtist;
	private string m_FilePath;
	private int m_Duration;
	private int m_Rating;
	private int m_PlayCount;
	private int m_Number;
	private int m_ShareId;
	private string m_Lyric;
	private bool m_IsDirty;
	private bool m_Delete;

	public int Id {
		get { return m_Id; }
		set { m_Id = value; }
	} // Id

	public string Name {
		get { return m_Name; }
	} // Name

	public string TrackArtist {
		get {
			// Null and empty both come back as "", so readers of this property never get null.
			if( String.IsNullOrEmpty( m_TrackArtist ) ) return "";
			return m_TrackArtist;
		} // get
	} // TrackArtist

	public string FilePath {
		get { return m_FilePath; }
	} // FilePath

	public int Duration {
		get { return m_Duration; }
	} // Duration

	/// <summary>
	/// Same format as Genre.DurationString: 3725 seconds gives "01:02:05" and 59 gives "00:59".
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
	} // DurationString

	public int Rating {
		get { return m_Rating; }
	} // Rating

	public int PlayCount {
		get { return m_PlayCount; }
	} // PlayCount

	public int Number {
		get { return m_Number; }
	} // Number

	public int ShareId {
		get { return m_ShareId; }
	} // ShareId

	public string Lyric {
		get { return m_Lyric; }
		set { m_Lyric = value; }
	} // Lyric

	public bool IsDirty {
		get { return m_IsDirty; }
		set { m_IsDirty = value; }
	} // IsDirty

	public bool Delete {
		get { return m_Delete; }
		set { m_Delete = value; }
	} // Delete

	public Track( int id, int number, string name, string trackArtist, string filePath, int duration, int rating, int playCount, int shareId ) {
		m_Id = id;
		m_Number = number;
		m_Name = name;
		m_TrackArtist = trackArtist;
		m_FilePath = filePath;
		m_Duration = duration;
		m_Rating = rating;
		m_PlayCount = playCount;
		m_ShareId = shareId;
	} // Track

	/// <summary>
	/// Number, Rating and PlayCount are always overwritten. Name and TrackArtist change only when
	/// the source value is non-blank after trimming, and Duration only when it is positive, so
	/// blank or zero source fields keep the current values. Id, Lyric, IsDirty and Delete are never
	/// touched.
	/// </summary>
	public void CopyDataFrom( Track track ) {
		m_Number = track.Number;
		if( track.Name != null && track.Name.Trim() != "" ) {
			m_Name = track.Name;
		} // if
		if( track.TrackArtist != null && track.TrackArtist.Trim() != "" ) {
			m_TrackArtist = track.TrackArtist;
		} // if
		if( track.Duration > 0 ) {
			m_Duration = track.Duration;
		} // if
		m_Rating = track.Rating;
		m_PlayCount = track.PlayCount;

		// The file path is taken only when both tracks belong to the same share.
		if( track.ShareId == m_ShareId ) {
			m_FilePath = track.FilePath;
		} // if

	} // CopyDataFrom

} // class Track

/// <summary>
/// The list row passes share id 0 to the base in every case, so ShareId is 0 for every
/// TrackListItem.
/// </summary>
public class TrackListItem : Track {
	private int m_ArtistId;
	private string m_ArtistName;
	private int m_AlbumId;
	private string m_AlbumName;
	private DateTime m_DateAdded;
	private string m_CoverFront;


	public int ArtistId {
		get { return m_ArtistId; }
	} // ArtistId

	public string ArtistName {
		get { return m_ArtistName; }
	} // ArtistName

	public int AlbumId {
		get { return m_AlbumId; }
	} // AlbumId

	public string AlbumName {
		get { return m_AlbumName; }
	} // AlbumName

	public string CoverFront {
		get { return m_CoverFront; }
	} // CoverFront

	public DateTime DateAdded {
		get { return m_DateAdded; }
	} // DateAdded

	public TrackListItem( int id, int number, string name, string trackArtist, string filePath, int duration, int rating, int playCount, int artistId, string artistName, int albumId, string albumName, string coverFront, DateTime dateAdded )
			: base( id, number, name, trackArtist, filePath, duration, rating, playCount, 0 ) {
		m_ArtistId = artistId;
		m_ArtistName = artistName;
		m_AlbumId = albumId;
		m_AlbumName = albumName;
		m_DateAdded = dateAdded;
		m_CoverFront = coverFront;
	} // TrackListItem

} // class TrackListItem

} // namespace CALRIBEX.Abstraction
