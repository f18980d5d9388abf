/*
 * Returns the current user's bookmarks as an array, first adding or deleting one when the "a"
 * query value is "add" or "delete". The change and the listing share one SqliteServer connection
 * opened for the request, so the returned list already includes the change. The output has
 * unquoted keys and single-quoted strings, so it is JavaScript literal text rather than strict
 * JSON, and it is sent as text/plain.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mono.Data.Sqlite;

namespace CALRIBEX.DB.JSON
{
	public partial class Bookmarks : CALRIBEX.BasePage
	{
		protected void Page_Load(object sender, System.EventArgs e)
        {
            string action = Request.QueryString["a"];

            System.Text.StringBuilder json = new System.Text.StringBuilder("[");
            using (CALRIBEX.DB.Access.SqliteServer server = new CALRIBEX.DB.Access.SqliteServer("Default"))
            {
                switch (action)
                {
                    case "add":
                        string bookmarkUrl = Request.QueryString["u"];
                        string bookmarkName = Request.QueryString["n"];
                        // int.Parse throws when "c" is missing or not a whole number, and the
                        // insert below is then never run.
                        int bookmarkCategory = int.Parse(Request.QueryString["c"]);

                        if (!bookmarkUrl.StartsWith("http://") && !bookmarkUrl.StartsWith("https://"))
                        {
                            bookmarkUrl = "http://" + bookmarkUrl;
                        }

                        server.Execute("INSERT INTO tblBookmark(UserId, BookmarkUrl, BookmarkName, BookmarkCategory) VALUES({0}, '{1}', '{2}', {3})", UserId, bookmarkUrl, (bookmarkName ?? ""), bookmarkCategory);
                        break;
                    case "delete":
                        // The UserId condition means a user can only remove rows they own; a
                        // missing or non-numeric "id" makes int.Parse throw.
                        server.Execute("DELETE FROM tblBookmark WHERE BookmarkId = {0} AND UserId = {1}", int.Parse(Request.QueryString["id"]), UserId);
                        break;
                }

                using (SqliteDataReader reader = server.GetDataReader("SELECT BookmarkId, BookmarkName, BookmarkUrl, BookmarkCategory FROM tblBookmark WHERE UserId = {0} ORDER BY BookmarkCategory ASC, BookmarkName ASC", UserId))
                {
                    while (reader.Read())
                    {
                        // Single quotes in the name and URL are escaped with a backslash so the
                        // single-quoted literals stay closed, while category and id are written as
                        // bare numbers.
                        json.Append("{Category:" + reader["BookmarkCategory"].ToString() + ",Id:" + reader["BookmarkId"].ToString() + ",Name:'" + reader["BookmarkName"].ToString().Replace("'", "\\'") + "',Url:'" + reader["BookmarkUrl"].ToString().Replace("'", "\\'") + "'},");
                    }
                    // Drops the trailing comma after the last entry; with no rows the builder
                    // holds only "[", so nothing is removed and the reply is "[]".
                    if (json.Length > 1)
                        json.Remove(json.Length - 1, 1);
                }
            }

            json.Append("]");
            Response.ContentType = "text/plain";
            Response.Write(json.ToString());
		}
	}
}
