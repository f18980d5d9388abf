/*
 * Searches public photos tagged with query a and writes a JavaScript-style object with the
 * thumbnail, a chosen large image, the page link and the title of each photo. It makes one extra
 * size request per photo, up to 25.
 */
using System;
using System.Web;
using System.IO;

namespace CALRIBEX.DB.JSON {

public class Flickr : System.Web.UI.Page {

	protected void Page_Load(object sender, EventArgs e) {
		string query = Request.QueryString["a"];
		FlickrNet.Flickr.CacheLocation = Server.MapPath( ".." + Path.DirectorySeparatorChar + "Cache" + Path.DirectorySeparatorChar + "FlickrNet" );
		FlickrNet.Flickr f = new FlickrNet.Flickr("YOUR_FLICKR_API_KEY");
		FlickrNet.PhotoSearchOptions options = new FlickrNet.PhotoSearchOptions();
		options.Page = 0;
		options.PerPage = 25;
		options.PrivacyFilter = FlickrNet.PrivacyFilter.PublicPhotos;
		options.TagMode = FlickrNet.TagMode.AllTags;
		options.Tags = "\"" + query + "\"";
		FlickrNet.Photos s = f.PhotosSearch(options);

		System.Text.StringBuilder t = new System.Text.StringBuilder("{Result:[");
		for( int i = 0; i < s.PhotoCollection.Length; i++ ) {
			// Escapes backslashes, single quotes and line breaks so the title fits a single-quoted
			// literal.
			string title = s.PhotoCollection[i].Title.Replace( @"\", @"\\" ).Replace( "'", @"\'" ).Replace( "\r", @"\r" ).Replace( "\n", @"\n" );
			FlickrNet.Sizes sz = f.PhotosGetSizes( s.PhotoCollection[i].PhotoId );

			string largest = null;
			int largestSide = 0;
			for( int j = 0; j < sz.SizeCollection.Length; j++ ) {
				// Keeps the size with the longest side among those with a side over 450 and both
				// sides under 1200. Of 500x375, 1024x768 and 1600x1200, the 1024x768 size wins.
				// Photos with no such size are left out.
				if( sz.SizeCollection[j].Width > 450 || sz.SizeCollection[j].Height > 450 ) {
					if( sz.SizeCollection[j].Width < 1200 && sz.SizeCollection[j].Height < 1200 ) {
						if( sz.SizeCollection[j].Width > largestSide || sz.SizeCollection[j].Height > largestSide ) {
							largest = sz.SizeCollection[j].Source;
							largestSide = sz.SizeCollection[j].Width > sz.SizeCollection[j].Height ? sz.SizeCollection[j].Width : sz.SizeCollection[j].Height;
						}
					}
				}
			}
			if( largest != null ) {
				t.Append( "{ThumbUrl:'" + s.PhotoCollection[i].SquareThumbnailUrl + "',LargeUrl:'" + largest + "',WebUrl:'" + s.PhotoCollection[i].WebUrl + "',Title:'" + title + "'}," );
			}
		} // for

		// Drops the trailing comma. With no results the last character is "[", which gives
		// {Result:[]}.
		if( t[t.Length - 1] == ',' ) {
			t.Remove( t.Length - 1, 1 );
		} // if
		t.Append( "]}" );
		Response.ContentType = "text/plain";
		Response.Write( t.ToString() );
	} // Page_Load

} // class Flickr

} // namespace CALRIBEX.DB.JSON
