// Stand-in for the FlickrNet library (not available from NuGet here).
// It holds only the members CALRIBEX calls (Flickr.aspx.cs) and talks to
// Flickr's REST endpoint directly with WebClient.
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;

namespace FlickrNet {

    public enum PrivacyFilter {
        PublicPhotos = 1
    }

    /// <summary>
    /// Only AllTags is defined here, while FlickrNet's TagMode also has AnyTag; any value other
    /// than AllTags is sent as "any" in PhotosSearch.
    /// </summary>
    public enum TagMode {
        AllTags
    }

    public class PhotoSearchOptions {
        public int Page;
        public int PerPage;
        public PrivacyFilter PrivacyFilter;
        public TagMode TagMode;
        public string Tags;
    }

    public class Photo {
        public string PhotoId;
        public string Title;
        public string SquareThumbnailUrl;
        public string WebUrl;
    }

    public class Photos {
        public Photo[] PhotoCollection = new Photo[0];
    }

    public class Size {
        public int Width;
        public int Height;
        public string Source;
    }

    public class Sizes {
        public Size[] SizeCollection = new Size[0];
    }

    public class Flickr {
        private const string RestUrl = "http://api.flickr.com/services/rest/";

        private static string cacheLocation;
        private string apiKey;

        // Kept for compatibility; this stand-in does not cache.
        public static string CacheLocation {
            get { return cacheLocation; }
            set { cacheLocation = value; }
        }

        public Flickr(string apiKey) {
            this.apiKey = apiKey;
        }

        public Photos PhotosSearch(PhotoSearchOptions options) {
            StringBuilder q = new StringBuilder("method=flickr.photos.search");
            Add(q, "api_key", apiKey);
            Add(q, "tags", options.Tags);
            Add(q, "tag_mode", options.TagMode == TagMode.AllTags ? "all" : "any");
            Add(q, "privacy_filter", ((int)options.PrivacyFilter).ToString(CultureInfo.InvariantCulture));
            Add(q, "per_page", options.PerPage.ToString(CultureInfo.InvariantCulture));
            if (options.Page > 0) {
                Add(q, "page", options.Page.ToString(CultureInfo.InvariantCulture));
            }

            XmlNodeList nodes = Request(q).SelectNodes("/rsp/photos/photo");
            Photos result = new Photos();
            result.PhotoCollection = new Photo[nodes.Count];
            for (int i = 0; i < nodes.Count; i++) {
                XmlElement e = (XmlElement)nodes[i];
                Photo p = new Photo();
                p.PhotoId = e.GetAttribute("id");
                p.Title = e.GetAttribute("title");
                p.SquareThumbnailUrl = "http://farm" + e.GetAttribute("farm") + ".static.flickr.com/" + e.GetAttribute("server") + "/" + p.PhotoId + "_" + e.GetAttribute("secret") + "_s.jpg";
                p.WebUrl = "http://www.flickr.com/photos/" + e.GetAttribute("owner") + "/" + p.PhotoId + "/";
                result.PhotoCollection[i] = p;
            }
            return result;
        }

        public Sizes PhotosGetSizes(string photoId) {
            StringBuilder q = new StringBuilder("method=flickr.photos.getSizes");
            Add(q, "api_key", apiKey);
            Add(q, "photo_id", photoId);

            XmlNodeList nodes = Request(q).SelectNodes("/rsp/sizes/size");
            Sizes result = new Sizes();
            result.SizeCollection = new Size[nodes.Count];
            for (int i = 0; i < nodes.Count; i++) {
                XmlElement e = (XmlElement)nodes[i];
                Size s = new Size();
                int.TryParse(e.GetAttribute("width"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Width);
                int.TryParse(e.GetAttribute("height"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Height);
                s.Source = e.GetAttribute("source");
                result.SizeCollection[i] = s;
            }
            return result;
        }

        private static void Add(StringBuilder q, string name, string value) {
            q.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value ?? ""));
        }

        private static XmlDocument Request(StringBuilder query) {
            string xml;
            using (WebClient wc = new WebClient()) {
                wc.Encoding = Encoding.UTF8;
                xml = wc.DownloadString(RestUrl + "?" + query.ToString());
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement rsp = doc.DocumentElement;
            if (rsp == null || rsp.Name != "rsp" || rsp.GetAttribute("stat") != "ok") {
                XmlElement err = rsp == null ? null : rsp.SelectSingleNode("err") as XmlElement;
                // Failures reach callers as a plain Exception that carries Flickr's error code and
                // message, unlike the real FlickrNet library, which raises its own
                // FlickrApiException type.
                throw new Exception("Flickr request failed" + (err == null ? "" : ": " + err.GetAttribute("code") + " " + err.GetAttribute("msg")));
            }
            return doc;
        }
    }
}
