/*
 * Returns JSON text for one of two query types. With t=artist it lists artists and the ids of
 * their covered albums. With t=album it lists albums with artist and cover details, optionally
 * filtered by the artist id given in id. Rows are appended as comma-terminated objects inside a
 * result array, and the last comma is removed before the array is closed. Any other t value yields
 * an empty result array.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Text;
using Mono.Data.Sqlite;
using CALRIBEX.DB.Access;
using CALRIBEX.Abstraction;
using CALRIBEX.DB;

namespace CALRIBEX.DB.JSON {
public class Browse : System.Web.UI.Page {

	protected void Page_Load(object sender, EventArgs e) {
		string type = Request.QueryString["t"];
		string order = Request.QueryString["o"];
		string id = !String.IsNullOrEmpty( Request.QueryString["id"] ) ? Request.QueryString["id"] : "";

		StringBuilder sb = new StringBuilder( "{\"result\":[" );
		using( SqliteServer cDb = new SqliteServer( "Default", true ) ) {
			switch( type ) {
				#region Band/Artist
				case "artist":
					StringBuilder albums = null;
					string SQL = "SELECT tblArtist.ArtistName, tblArtist.ArtistId, tblAlbum.AlbumHasCover, tblAlbum.AlbumId FROM tblArtist INNER JOIN tblAlbum ON tblAlbum.ArtistId = tblArtist.ArtistId ORDER BY ArtistName ASC";

					using( SqliteDataReader dr = cDb.GetDataReader( SQL ) ) {
						// Rows arrive sorted by artist name, so each artist's albums sit together;
						// a change of ArtistId closes the previous object and opens a new one,
						// with 0 meaning none is open yet. Example: artist 3 with albums 7 (cover)
						// and 9 (no cover) becomes {"name":...,"id":3,"albums":[7]},.
						int lastArtistId = 0;
						while( dr.Read() ) {
							int currentArtistId = Convert.ToInt32( dr["ArtistId"] );
							int hasCover = Convert.ToInt32( dr["AlbumHasCover"] );

							if( lastArtistId != currentArtistId ) {
								if( lastArtistId > 0 ) {
									sb.Append( albums.ToString().Trim(new char[]{','}) + "]}," );
								}
								albums = new StringBuilder( "\"albums\":[" );
								
								sb.Append( "{" );
								sb.Append( "\"name\":\"" + HttpUtility.JavaScriptStringEncode(dr["ArtistName"].ToString()) + "\"," );
								sb.Append( "\"id\":" + currentArtistId.ToString() + "," );
							} // if

							if( hasCover == 1 ) {
								albums.Append( dr["AlbumId"].ToString() + "," );
							} // if

							lastArtistId = currentArtistId;

						} // while

						// Closes the last artist, which the loop never closes; albums is null only
						// when no rows came back.
						if( albums != null ) {
							sb.Append( albums.ToString().Trim(new char[]{','}) + "]}," );
						} // if
					} // using

				break;
				#endregion
				#region Album
				case "album":
					SQL = "SELECT tblAlbum.AlbumId, tblAlbum.ArtistId, tblArtist.ArtistName, tblAlbum.AlbumName, tblAlbum.AlbumReleaseYear, tblAlbum.AlbumHasCover FROM tblAlbum INNER JOIN tblArtist ON tblAlbum.ArtistId = tblArtist.ArtistId ";
					if( id != "" ) {
						// long.Parse throws on non-numeric text, so only a number is placed in the
						// query.
						SQL += "WHERE tblAlbum.ArtistId = " + long.Parse( id ) + " ";
					} // if
					SQL += "ORDER BY AlbumName ASC";

					using( SqliteDataReader dr = cDb.GetDataReader( SQL ) ) {
						while( dr.Read() ) {
							sb.Append( "{\"name\":\""+HttpUtility.JavaScriptStringEncode(dr["AlbumName"].ToString())+"\"," );
							sb.Append( "\"id\":"+dr["AlbumId"]+"," );
							sb.Append( "\"artistName\":\""+HttpUtility.JavaScriptStringEncode(dr["ArtistName"].ToString())+"\"," );
							sb.Append( "\"artistId\":"+dr["ArtistId"]+"," );
							sb.Append( "\"releaseYear\":"+dr["AlbumReleaseYear"]+"," );
							sb.Append( "\"hasCover\":" + (Convert.ToInt32( dr["AlbumHasCover"] ) == 1 ? "true" : "false" ) + "}," );
						} // while
					} // using
				break;
				#endregion
			} // switch
		} // using

		// The opening text is 11 characters, so anything longer ends in a trailing comma to drop;
		// with no rows the output is {"result":[]}.
		if( sb.Length > 11 ) {
			sb.Remove( sb.Length - 1, 1 );
		} // if
		sb.Append( "]}" );

		Response.ContentType = "text/plain";
		Response.Write( sb.ToString() );
	} // Page_Load

} // class Browse

} // namespace CALRIBEX.DB.JSON
