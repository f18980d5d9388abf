/*
 * Serves music to a player. With t=album it returns an ASX playlist with one entry per track of
 * the album, each pointing back to this handler with "?id=", so the player then requests each
 * track. With t=track, the default, it looks up the track's file path and streams the file in
 * 10000-byte chunks, flushing after each. Any other t value returns without output. IsReusable is
 * false, so an instance is not reused across requests.
 */
using System;
using System.Web;
using CALRIBEX.DB.Access;
using Mono.Data.Sqlite;
using System.IO;
using System.Text;

namespace CALRIBEX.DB
{
    [System.Web.Services.WebService(Namespace = "http://media.example/")]
    [System.Web.Services.WebServiceBinding(ConformsTo = System.Web.Services.WsiProfiles.BasicProfile1_1)]
    public class Play : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // A missing or empty "t" falls back to "track".
            string type = (!string.IsNullOrEmpty(context.Request.QueryString["t"])) ? context.Request.QueryString["t"] : "track";
            string id = context.Request.QueryString["id"];
            string filepath = null;

            switch (type)
            {
                case "album":
                    StringBuilder trackOutput = new StringBuilder();
                    using(SqliteServer server = new SqliteServer("Default"))
                    {
                        trackOutput.Append("<ASX version = \"3.0\"><TITLE>CALRIBEX Playlist</TITLE>");
                        // Convert.ToInt32 turns a null id into 0 and throws on non-numeric text;
                        // the number is concatenated into the query.
                        using (SqliteDataReader reader = server.GetDataReader("SELECT TrackId FROM tblTrack WHERE AlbumId = " + Convert.ToInt32(id)))
                        {
                            while (reader.Read())
                            {
                                // GetLeftPart(UriPartial.Path) drops the current query string, so
                                // each entry is this handler's path plus only the track id.
                                trackOutput.Append("<ENTRY><REF HREF = \"" + context.Request.Url.GetLeftPart(UriPartial.Path) + "?id=" + reader["TrackId"].ToString() + "\" /></ENTRY>");
                            }
                        }
                        trackOutput.Append("</ASX>");
                    }
                    context.Response.ContentType = "video/x-ms-asf";
                    context.Response.AddHeader("content-length", trackOutput.Length.ToString());
                    context.Response.Write(trackOutput.ToString());
                    // Response.End finishes the request here so nothing else is written after the
                    // playlist.
                    context.Response.End();
                    return;
                case "track":
                    using (SqliteServer server = new SqliteServer("Default"))
                    {
                        using (SqliteDataReader reader = server.GetDataReader("SELECT TrackFile FROM tblTrack WHERE TrackId = " + Convert.ToInt32(id)))
                        {
                            if (reader.Read())
                            {
                                filepath = reader["TrackFile"].ToString();
                            }
                        }
                    }
                    // When no row is found the reply is a 404, and Response.End stops the request
                    // before the streaming code is reached.
                    if (filepath == null)
                    {
                        context.Response.Clear();
                        context.Response.Status = "404 File Not Found";
                        context.Response.StatusCode = 404;
                        context.Response.End();
                    }
                    FileStream iStream = null;
                    byte[] buffer = new Byte[10000];

                    // Filename
                    string filename = Path.GetFileName(filepath);
                    try
                    {
                        // Open the file.
                        iStream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read);

                        long dataToRead = iStream.Length;

                        // Only .mp3 and .wma, in any letter case, get an explicit content type;
                        // other extensions keep the response default.
                        if (filepath.EndsWith(".mp3", StringComparison.CurrentCultureIgnoreCase))
                        {
                            context.Response.ContentType = "audio/mpeg";
                        }
                        else if (filepath.EndsWith(".wma", StringComparison.CurrentCultureIgnoreCase))
                        {
                            context.Response.ContentType = "audio/x-ms-wma";
                        }
                        context.Response.AddHeader("content-length", iStream.Length.ToString());

                        // dataToRead counts down the bytes still to send; a 25000-byte file goes
                        // out as 10000, 10000 and 5000. Each chunk is flushed so the player gets
                        // audio as it arrives.
                        while (dataToRead > 0)
                        {
                            if (context.Response.IsClientConnected)
                            {
                                int length = iStream.Read(buffer, 0, 10000);
                                context.Response.OutputStream.Write(buffer, 0, length);
                                context.Response.Flush();
                                buffer = new Byte[10000];
                                dataToRead = dataToRead - length;
                            }
                            else
                            {
                                // When the client has disconnected, setting -1 ends the loop
                                // without reading the rest of the file.
                                dataToRead = -1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        // The finally block closes the file whether streaming finishes, stops
                        // early or throws.
                        if (iStream != null)
                        {
                            //Close the file.
                            iStream.Close();
                        }
                    }
                    break;
                default:
                    return;
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
