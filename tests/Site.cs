/*
 * Runs one live copy of the site for the tests. It copies the web root into a temporary work
 * folder and writes a small mp3 library. It starts a Python stub server and launches the site
 * through start.sh with the HTTP proxy variables aimed at that stub, then waits until the sign-in
 * page answers. Setup.aspx is then driven step by step through Browser, which rebuilds Web Forms
 * posts by scraping fields out of the last page's HTML. Sql reads the site's database file
 * directly. Dispose kills the processes found in the run folder's pid files and removes the work
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CALRIBEX.Tests
{
    /// <summary>
    /// Links the "site" collection name to SiteFixture, so xUnit builds one fixture for the
    /// collection and disposes it afterwards.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }

    /// <summary>
    /// One running site for the whole test run: a fresh copy of the web root behind nginx and
    /// fastcgi-mono-server4 (start.sh), set up through Setup.aspx with an admin and a synced music share.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// An eight-character random suffix gives each fixture its own folder for the web root,
        /// music and run files.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "calribex-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Root => Path.Combine(Work, "web");
        public string Music => Path.Combine(Work, "music");
        public string Run => Path.Combine(Work, "run");
        public readonly int Port = FreePort(), ServicesPort = FreePort();
        Process services;
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";
        public const string AdminName = "admin", AdminPassword = "secret";
        public Browser Admin;
        public string SetupSyncPage, SetupUserPage;

        public SiteFixture()
        {
            // A throwing constructor never hands out the object, so nothing else could dispose it.
            // Started processes and the work folder are cleaned up here before rethrowing.
            try { Start(); }
            catch { Dispose(); throw; }
        }

        void Start()
        {
            CopyDir(Path.Combine(Repo, "001_Source", "web"), Root);
            // The copied database file is removed so Setup.aspx runs on a site without it.
            File.Delete(Path.Combine(Root, "DB", "File", "CALRIBEX.db"));
            Mp3.Write(Path.Combine(Music, "Beatles", "Abbey Road", "01.mp3"), "The Beatles", "Abbey Road", "Come Together", "Rock", 1, 1969, 20);
            Mp3.Write(Path.Combine(Music, "Beatles", "Abbey Road", "02.mp3"), "The Beatles", "Abbey Road", "Something", "Rock", 2, 1969, 12);
            Mp3.Write(Path.Combine(Music, "Miles Davis", "Kind of Blue", "01.mp3"), "Miles Davis", "Kind Of Blue", "So What", "Jazz", 1, 1959, 16);

            services = Process.Start(new ProcessStartInfo("python3", new[] { Path.Combine(Repo, "stubs", "services", "server.py"), ServicesPort.ToString() }) { RedirectStandardError = true });
            // Reading stderr asynchronously keeps the child from blocking on a full pipe.
            services.BeginErrorReadLine();
            Launch();
            // Each Submit posts the form on the page the previous call returned, so these steps
            // must run in this order. SetupUserPage is the page returned by the language step,
            // which holds the administrator form.
            Admin.Get("Setup.aspx");
            SetupUserPage = Admin.Submit("btnLang", "ddlLang", "en-US");
            Admin.Submit("btnUser", "txtUsername", AdminName, "txtPassword", AdminPassword);
            Admin.Submit("btnAdv", "cbShareSwitching", "on", "cbFileCheck", "on");
            Admin.Submit("btnMusic", "txtShareName", "Music", "txtPath", Music);
            SetupSyncPage = Admin.Html;
            Admin.Get("DB/Sync.aspx?a=Full");
        }

        /// <summary>A second site on a copy of the web root at from (paths into from in its Web.config follow the copy), made ready by prepare.</summary>
        public static SiteFixture Copy(string from, Action<SiteFixture> prepare) => new SiteFixture(from, prepare);

        /// <summary>
        /// Used by Copy: it gets its own work folder and ports, but it does no setup and starts no
        /// stub services. prepare runs after Web.config is rewritten and before the site is
        /// launched.
        /// </summary>
        SiteFixture(string from, Action<SiteFixture> prepare)
        {
            try
            {
                CopyDir(from, Root);
                EditConfig(config => config.Replace(from, Root));
                prepare(this);
                Launch();
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Replaces the whole Web.config with whatever edit returns from its current text.
        /// </summary>
        public void EditConfig(Func<string, string> edit)
        {
            var config = Path.Combine(Root, "Web.config");
            File.WriteAllText(config, edit(File.ReadAllText(config)));
        }

        void Launch()
        {
            var start = new ProcessStartInfo("bash", new[] { Path.Combine(Repo, "001_Source", "start.sh"), Root, Port.ToString(), Run })
            { RedirectStandardOutput = true, UseShellExecute = false };
            // Points HTTP clients in the started processes that read these variables at the stub
            // services port.
            start.Environment["http_proxy"] = start.Environment["HTTP_PROXY"] = "http://127.0.0.1:" + ServicesPort;
            // Standard output is read to the end before waiting, so a full pipe cannot stall the
            // script.
            using (var p = Process.Start(start)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); }

            Admin = new Browser(BaseUrl);
            var deadline = DateTime.Now.AddSeconds(120);
            // The site is polled every 500 ms for up to 120 seconds. Connection failures are
            // ignored while nothing listens, and the site counts as ready once the sign-in page
            // contains its "txtUser" field.
            while (true)
            {
                try { if (Admin.Get("Auth.aspx").Contains("txtUser")) break; }
                catch (HttpRequestException) { }
                if (DateTime.Now > deadline) throw new Exception("site did not start: " + File.ReadAllText(Path.Combine(Run, "mono.log")));
                System.Threading.Thread.Sleep(500);
            }
        }

        public Browser SignIn(string user, string password)
        {
            // A fresh Browser keeps this sign-in's cookies apart from Admin. The GET supplies the
            // form and hidden fields that Submit posts back.
            var b = new Browser(BaseUrl);
            b.Get("Auth.aspx");
            b.Submit("btnSubmit", "txtUser", user, "txtPwd", password);
            return b;
        }

        /// <summary>
        /// Opens a new connection per call against the live database file. Each row maps column
        /// name to value as Microsoft.Data.Sqlite returns it, with integers as long and text as
        /// string.
        /// </summary>
        public List<Dictionary<string, object>> Sql(string query)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var c = new SqliteConnection("Data Source=" + Path.Combine(Root, "DB", "File", "CALRIBEX.db")))
            {
                c.Open();
                var cmd = c.CreateCommand();
                cmd.CommandText = query;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.GetValue(i);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        public void Dispose()
        {
            foreach (var pid in new[] { "mono.pid", "nginx.pid" })
            {
                // The empty catch covers a missing pid file or a process that has already exited.
                // Kill(true) also ends child processes.
                try { Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Run, pid)).Trim())).Kill(true); } catch { }
            }
            try { services?.Kill(); } catch { }
            try { Directory.Delete(Work, true); } catch { }
        }

        static string FindRepo()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "001_Source"))) d = d.Parent;
            return d.FullName;
        }

        static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused port, which is read back and released
            // for the site to take.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            // File.Copy without overwrite throws on an existing file, so the target is expected to
            // be new.
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }

    /// <summary>
    /// A browser's side of Web Forms: cookies, the last page, and postbacks that carry its form fields.
    /// </summary>
    public class Browser
    {
        public readonly CookieContainer Cookies = new CookieContainer();
        readonly HttpClient client;
        public string Html = "";
        public Uri Url;
        public HttpStatusCode Status;

        public Browser(string baseUrl)
        {
            // The shared CookieContainer carries session and sign-in cookies across calls.
            // UseProxy false keeps the test's own requests off any proxy settings.
            client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, UseProxy = false }) { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromMinutes(5) };
        }

        public string Get(string url) => Send(new HttpRequestMessage(HttpMethod.Get, url));

        /// <summary>
        /// Unlike Get, this leaves Html, Url and Status unchanged.
        /// </summary>
        public byte[] GetBytes(string url, out HttpResponseMessage response)
        {
            response = client.GetAsync(url).GetAwaiter().GetResult();
            return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        /// <summary>Posts the current page's form back, as a click on button (null for none) with the given fields changed; a null value unchecks.</summary>
        public string Submit(string button, params string[] nameValues)
        {
            var form = Fields();
            // Arguments come in name/value pairs, so an odd count fails at i + 1. For example,
            // ("txtUser", "admin") sets one field, and ("cb", null) drops a checkbox as if it were
            // unchecked.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                if (nameValues[i + 1] == null) form.Remove(nameValues[i]);
                else form[nameValues[i]] = nameValues[i + 1];
            }
            if (button != null)
            {
                var m = Regex.Match(Html, "<input[^>]*name=\"" + Regex.Escape(button) + "\"[^>]*>");
                // The clicked button posts its own value attribute, or an empty one if the page
                // has no such input.
                form[button] = m.Success ? Attr(m.Value, "value") ?? "" : "";
            }
            var action = Regex.Match(Html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value;
            // The action is resolved against the address of the last response and entity-decoded,
            // so "&amp;" in a query becomes "&".
            var target = new Uri(Url, WebUtility.HtmlDecode(action));
            return Send(new HttpRequestMessage(HttpMethod.Post, target) { Content = new FormUrlEncodedContent(form) });
        }

        /// <summary>What __doPostBack(target, argument) sends, as a LinkButton does.</summary>
        public string PostBack(string target, string argument = "", params string[] nameValues)
        {
            // These pairs are applied before the caller's, so a caller's pair for the same name
            // wins.
            var all = new List<string> { "__EVENTTARGET", target, "__EVENTARGUMENT", argument };
            all.AddRange(nameValues);
            return Submit(null, all.ToArray());
        }

        public Dictionary<string, string> Fields()
        {
            var form = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Html, "<input[^>]*>"))
            {
                string name = Attr(m.Value, "name"), type = (Attr(m.Value, "type") ?? "text").ToLower();
                if (name == null || type == "submit" || type == "button" || type == "image") continue;
                // The substring test looks anywhere in the tag. For radio groups the last checked
                // input in the page wins, since later names overwrite earlier ones.
                if ((type == "checkbox" || type == "radio") && !m.Value.Contains("checked")) continue;
                form[name] = Attr(m.Value, "value") ?? (type == "checkbox" ? "on" : "");
            }
            foreach (Match m in Regex.Matches(Html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                var options = Regex.Matches(m.Groups[2].Value, "<option[^>]*>");
                // With no option marked selected, the first option is posted, just as a browser
                // does.
                var selected = options.Cast<Match>().FirstOrDefault(o => o.Value.Contains("selected")) ?? options.Cast<Match>().FirstOrDefault();
                if (selected != null) form[WebUtility.HtmlDecode(m.Groups[1].Value)] = Attr(selected.Value, "value");
            }
            foreach (Match m in Regex.Matches(Html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
                form[WebUtility.HtmlDecode(m.Groups[1].Value)] = WebUtility.HtmlDecode(m.Groups[2].Value);
            return form;
        }

        static string Attr(string tag, string name)
        {
            // Only double-quoted attributes are matched, and the leading whitespace keeps "name"
            // from matching the end of a longer attribute name.
            var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        string Send(HttpRequestMessage request)
        {
            var response = client.SendAsync(request).GetAwaiter().GetResult();
            Status = response.StatusCode;
            // After redirects this is the final address, which tests check and Submit resolves
            // form actions against.
            Url = response.RequestMessage.RequestUri;
            Html = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return Html;
        }
    }

    /// <summary>Writes small tagged mp3 files: silent MPEG-1 layer III frames (32 kbit/s, 44.1 kHz) and ID3 tags through TagLib.</summary>
    public static class Mp3
    {
        public static void Write(string path, string artist, string album, string title, string genre, uint track, uint year, int seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var frame = new byte[104];
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x10; frame[3] = 0x00;
            // One MPEG-1 layer III frame holds 1152 samples. For 20 seconds that is 20 × 44100 /
            // 1152 = 765.6, rounded up to 766 frames.
            int frames = (int)Math.Ceiling(seconds * 44100 / 1152.0);
            // File.Create truncates an existing file, so rewriting a path replaces its audio and
            // tags.
            using (var f = File.Create(path))
                for (int i = 0; i < frames; i++) f.Write(frame, 0, frame.Length);
            using (var file = TagLib.File.Create(path))
            {
                file.Tag.Performers = new[] { artist };
                file.Tag.Album = album;
                file.Tag.Title = title;
                file.Tag.Genres = new[] { genre };
                file.Tag.Track = track;
                file.Tag.Year = year;
                file.Save();
            }
        }
    }
}
