#!/usr/bin/env python3
"""Stand-in for the outside web services CALRIBEX calls, for running and testing the site without the internet.

It is an HTTP proxy on loopback: start the site with http_proxy=http://127.0.0.1:<port> and every request goes
here, told apart by its host:
  ws.audioscrobbler.com   last.fm web services 1.0: artist similar/topalbums/toptracks, user recenttracks
  post.audioscrobbler.com last.fm submissions protocol 1.2: handshake, now playing, submission
  en.wikipedia.org        MediaWiki api.php: opensearch (JSON), query prop=revisions (XML)
  lyricwiki.org           LyricWiki SOAP server.php: getSong
  lyricsfly.com           lyricsfly api.php (XML)
  gdata.youtube.com       YouTube GData video feed (JSON)
  api.flickr.com          Flickr REST: flickr.photos.search, flickr.photos.getSizes
Answers are computed for each request from data.json (next to this file); scrobbles are kept in memory.
Usage: python3 stubs/services/server.py [port] [data file]     (port 8081 unless given)
"""
import hashlib, json, os, re, sys, threading, time, uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote_plus, quote_plus
from xml.sax.saxutils import escape

DATA = {}
SESSIONS = {}   # session id -> last.fm user name
SCROBBLES = {}  # user name -> list of accepted submissions (dicts)
PLAYING = {}    # user name -> now playing (dict)
LOCK = threading.Lock()


def norm(s):
    return " ".join((s or "").split()).lower()


def artist(name):
    return next((a for a in DATA["artists"] if norm(a["name"]) == norm(name)), None)


def x(tag, text="", **attrs):
    a = "".join(' %s="%s"' % (k, escape(str(v), {'"': "&quot;"})) for k, v in attrs.items())
    return "<%s%s>%s</%s>" % (tag, a, text, tag)


def lastfm_url(name):
    return "http://www.last.fm/music/" + quote_plus(name)


def audioscrobbler_ws(path, q):
    m = re.match(r"^/1\.0/(artist|user)/([^/]+)/(\w+)\.xml$", path)
    if not m:
        return 404, "text/plain", "No such method"
    kind, name, what = m.group(1), unquote_plus(m.group(2)), m.group(3)
    if kind == "user":
        with LOCK:
            done = list(SCROBBLES.get(name, []))
        tracks = [x("track", x("artist", escape(s["artist"])) + x("name", escape(s["track"])) + x("album", escape(s["album"]))
                        + x("date", time.strftime("%d %b %Y, %H:%M", time.gmtime(s["time"])), uts=s["time"])) for s in reversed(done)]
        return 200, "text/xml", x("recenttracks", "".join(tracks), user=name)
    a = artist(name)
    if what == "similar":
        out = []
        if a:
            tags = set(a["tags"])
            for o in DATA["artists"]:
                shared = tags & set(o["tags"])
                if o is not a and shared:
                    out.append((100.0 * len(shared) / len(tags | set(o["tags"])), o))
            out.sort(key=lambda t: -t[0])
        body = "".join(x("artist", x("name", escape(o["name"])) + x("mbid") + x("match", "%.2f" % m)
                         + x("url", lastfm_url(o["name"])) + x("image_small", "http://userserve-ak.last.fm/serve/50/" + quote_plus(o["name"]) + ".jpg")
                         + x("image", "http://userserve-ak.last.fm/serve/160/" + quote_plus(o["name"]) + ".jpg") + x("streamable", "1"))
                       for m, o in out)
        return 200, "text/xml", x("similarartists", body, artist=a["name"] if a else name)
    if what == "topalbums":
        albums = a["albums"] if a else []
        body = "".join(x("album", x("name", escape(n)) + x("reach", 1000 * (len(albums) - i)) + x("url", lastfm_url(a["name"]) + "/" + quote_plus(n))
                         + x("image", "".join(x(s, "http://userserve-ak.last.fm/serve/%s/%s.jpg" % (p, quote_plus(n))) for s, p in (("large", 300), ("medium", 126), ("small", 64)))))
                       for i, n in enumerate(albums))
        return 200, "text/xml", x("topalbums", body, artist=a["name"] if a else name)
    if what == "toptracks":
        tracks = a["tracks"] if a else []
        body = "".join(x("track", x("name", escape(n)) + x("reach", 500 * (len(tracks) - i)) + x("url", lastfm_url(a["name"]) + "/_/" + quote_plus(n)))
                       for i, n in enumerate(tracks))
        return 200, "text/xml", x("mostknowntracks", body, artist=a["name"] if a else name)
    return 404, "text/plain", "No such method"


def audioscrobbler_post(path, q, host):
    one = lambda k: q.get(k, [""])[0]
    if path == "/" and one("hs") == "true":
        user = next((u for u in DATA["lastfm_users"] if u["name"] == one("u")), None)
        if one("p") != "1.2":
            return 200, "text/plain", "FAILED Protocol version not supported\n"
        if not user:
            return 200, "text/plain", "BADAUTH\n"
        md5 = lambda s: hashlib.md5(s.encode("utf-8")).hexdigest()
        if one("a") != md5(md5(user["password"]) + one("t")):
            return 200, "text/plain", "BADAUTH\n"
        if not one("t").isdigit() or abs(int(one("t")) - time.time()) > 300:
            return 200, "text/plain", "BADTIME\n"
        sid = uuid.uuid4().hex
        with LOCK:
            SESSIONS[sid] = user["name"]
        return 200, "text/plain", "OK\n%s\nhttp://%s/np_1.2\nhttp://%s/protocol_1.2\n" % (sid, host, host)
    with LOCK:
        user = SESSIONS.get(one("s"))
    if path not in ("/np_1.2", "/protocol_1.2"):
        return 404, "text/plain", "FAILED Not found\n"
    if user is None:
        return 200, "text/plain", "BADSESSION\n"
    if path == "/np_1.2":
        if not one("a") or not one("t"):
            return 200, "text/plain", "FAILED Artist and track required\n"
        with LOCK:
            PLAYING[user] = {"artist": one("a"), "track": one("t"), "album": one("b")}
        return 200, "text/plain", "OK\n"
    subs, n = [], 0
    while "a[%d]" % n in q or "t[%d]" % n in q:
        k = lambda f: q.get("%s[%d]" % (f, n), [""])[0]
        if not k("a") or not k("t") or not k("i").isdigit():
            return 200, "text/plain", "FAILED Plugin bug: Not all request variables are set\n"
        if int(k("i")) > time.time():
            return 200, "text/plain", "FAILED Submission %d starts in the future\n" % n
        subs.append({"artist": k("a"), "track": k("t"), "album": k("b"), "time": int(k("i")), "source": k("o"), "length": k("l")})
        n += 1
    with LOCK:
        SCROBBLES.setdefault(user, []).extend(subs)
    return 200, "text/plain", "OK\n"


def wikipedia(path, q):
    one = lambda k: q.get(k, [""])[0]
    if path != "/w/api.php":
        return 404, "text/plain", "Not found"
    if one("action") == "opensearch":
        s, limit = norm(one("search")), int(one("limit") or 10)
        titles = [a["title"] for a in DATA["articles"] if norm(a["title"]).startswith(s)][:limit]
        return 200, "application/json", json.dumps([one("search"), titles], separators=(",", ":"))
    if one("action") == "query" and one("prop") == "revisions":
        pages = []
        for t in one("titles").split("|"):
            t = t.replace("_", " ").strip()
            a = next((a for a in DATA["articles"] if a["title"][:1].upper() + a["title"][1:] == t[:1].upper() + t[1:]), None)
            if a:
                i = DATA["articles"].index(a)
                pages.append(x("page", x("revisions", x("rev", escape(a["text"]), **{"xml:space": "preserve"})), pageid=1000 + i, ns=0, title=a["title"]))
            else:
                pages.append(x("page", ns=0, title=t, missing=""))
        return 200, "text/xml", '<?xml version="1.0"?>' + x("api", x("query", x("pages", "".join(pages))))
    return 200, "text/xml", '<?xml version="1.0"?>' + x("api", x("error", code="unknown_action", info="Unrecognized value for parameter 'action'"))


def lyricwiki(path, body):
    if path != "/server.php":
        return 404, "text/plain", "Not found"
    root = ET.fromstring(body)
    call = next((e for e in root.iter() if e.tag.endswith("getSong")), None)
    if call is None:
        return 500, "text/xml", soap_fault("Method not supported")
    args = {c.tag.split("}")[-1]: c.text or "" for c in call}
    a, s = args.get("artist", ""), args.get("song", "")
    hit = next((l for l in DATA["lyricwiki"] if norm(l["artist"]) == norm(a) and norm(l["song"]) == norm(s)), None)
    ret = x("artist", escape(hit["artist"] if hit else a)) + x("song", escape(hit["song"] if hit else s)) + x("lyrics", escape(hit["lyrics"] if hit else "Not found"))
    return 200, "text/xml; charset=utf-8", envelope(x("ns1:getSongResponse", x("return", ret, **{"xsi:type": "ns1:LyricsResult"}), **{"xmlns:ns1": "urn:LyricWiki"}))


def envelope(inner):
    return ('<?xml version="1.0" encoding="UTF-8"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"'
            ' xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope/" xmlns:xsd="http://www.w3.org/2001/XMLSchema"'
            ' xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:SOAP-ENC="http://schemas.xmlsoap.org/soap/encoding/">'
            '<SOAP-ENV:Body>' + inner + '</SOAP-ENV:Body></SOAP-ENV:Envelope>')


def soap_fault(msg):
    return envelope(x("SOAP-ENV:Fault", x("faultcode", "SOAP-ENV:Client") + x("faultstring", escape(msg))))


def like(pattern, value):
    """lyricsfly matches names with '%' standing for any characters."""
    return re.fullmatch(".*".join(re.escape(p) for p in norm(pattern).split("%")), norm(value)) is not None


def lyricsfly(path, q):
    one = lambda k: q.get(k, [""])[0]
    if path != "/api/api.php":
        return 404, "text/plain", "Not found"
    if not one("i"):
        return 200, "text/xml", x("start", x("status", "401"))
    hits = [l for l in DATA["lyricsfly"] if like(one("a"), l["artist"]) and like(one("t"), l["song"])]
    if not hits:
        return 200, "text/xml", x("start", x("status", "300"))
    sg = "".join(x("sg", x("id", DATA["lyricsfly"].index(l) + 1) + x("tt", escape(l["song"])) + x("ar", escape(l["artist"]))
                        + x("tx", escape("[br]\n".join(l["lyrics"].split("\n"))))) for l in hits)
    return 200, "text/xml", x("start", x("status", "200") + sg)


def youtube(path, q):
    one = lambda k: q.get(k, [""])[0]
    m = re.match(r"^/feeds/videos/-/([^/]+)/?$", path)
    if not m:
        return 404, "text/plain", "Not found"
    words = norm(one("vq")).split()
    found = [v for v in DATA["videos"] if v["category"] == m.group(1) and all(w in norm(v["title"] + " " + " ".join(v["tags"])) for w in words)]
    shown = found[:int(one("max-results") or 25)]
    entries = [{"id": {"$t": "http://gdata.youtube.com/feeds/videos/" + v["id"]}, "title": {"$t": v["title"], "type": "text"},
                "link": [{"rel": "alternate", "type": "text/html", "href": "http://www.youtube.com/watch?v=" + v["id"]}],
                "media$group": {"media$content": [{"url": "http://www.youtube.com/v/" + v["id"], "type": "application/x-shockwave-flash", "duration": v["duration"]}],
                                "media$thumbnail": [{"url": "http://img.youtube.com/vi/%s/default.jpg" % v["id"], "width": 130, "height": 97}],
                                "media$keywords": {"$t": ", ".join(v["tags"])}}} for v in shown]
    return 200, "application/json", json.dumps({"version": "1.0", "encoding": "UTF-8", "feed": {
        "openSearch$totalResults": {"$t": len(found)}, "openSearch$itemsPerPage": {"$t": len(shown)}, "entry": entries}})


def flickr_sizes(p):
    w, h = p["width"], p["height"]
    sizes = [("Square", 75, 75, "_s")]
    for label, edge, suffix in (("Thumbnail", 100, "_t"), ("Small", 240, "_m"), ("Medium", 500, ""), ("Large", 1024, "_b")):
        if max(w, h) > edge:
            f = float(edge) / max(w, h)
            sizes.append((label, int(round(w * f)), int(round(h * f)), suffix))
    sizes.append(("Original", w, h, "_o"))
    return sizes


def flickr(path, q):
    one = lambda k: q.get(k, [""])[0]
    ok = lambda inner: (200, "text/xml", '<?xml version="1.0" encoding="utf-8" ?>' + x("rsp", inner, stat="ok"))
    fail = lambda code, msg: (200, "text/xml", '<?xml version="1.0" encoding="utf-8" ?>' + x("rsp", x("err", code=code, msg=msg), stat="fail"))
    if path != "/services/rest/":
        return 404, "text/plain", "Not found"
    if not one("api_key"):
        return fail(100, "Invalid API Key (Key not found)")
    if one("method") == "flickr.photos.search":
        tags = [re.sub(r"[^\w]", "", t.lower()) for t in re.findall(r'"[^"]*"|[^,]+', one("tags"))]
        tags = [t for t in tags if t]
        if not tags:
            return fail(3, "Parameterless searches have been disabled.")
        test = all if one("tag_mode") == "all" else any
        found = [p for p in DATA["photos"] if test(t in p["tags"] for t in tags) and (p["public"] or one("privacy_filter") not in ("1",))]
        per_page, page = int(one("per_page") or 100), max(int(one("page") or 1), 1)
        shown = found[(page - 1) * per_page:page * per_page]
        body = "".join(x("photo", id=p["id"], owner=p["owner"], secret=p["secret"], server=p["server"], farm=p["farm"], title=p["title"],
                         ispublic=int(p["public"]), isfriend=0, isfamily=0) for p in shown)
        return ok(x("photos", body, page=page, pages=(len(found) + per_page - 1) // per_page, perpage=per_page, total=len(found)))
    if one("method") == "flickr.photos.getSizes":
        p = next((p for p in DATA["photos"] if p["id"] == one("photo_id")), None)
        if p is None:
            return fail(1, "Photo not found")
        body = "".join(x("size", label=label, width=w, height=h, source=flickr_source(p, suffix), url="http://www.flickr.com/photos/%s/%s/" % (p["owner"], p["id"]))
                       for label, w, h, suffix in flickr_sizes(p))
        return ok(x("sizes", body))
    return fail(112, "Method \"%s\" not found" % one("method"))


def flickr_source(p, suffix):
    return "http://farm%s.static.flickr.com/%s/%s_%s%s.jpg" % (p["farm"], p["server"], p["id"], p["secret"], suffix)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle_one(self, method):
        url = urlsplit(self.path)
        host = (url.netloc or self.headers.get("Host", "")).split(":")[0].lower()
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        q = parse_qs(url.query, keep_blank_values=True)
        if method == "POST" and "form-urlencoded" in self.headers.get("Content-Type", ""):
            for k, v in parse_qs(body.decode("utf-8"), keep_blank_values=True).items():
                q.setdefault(k, []).extend(v)
        try:
            if host == "ws.audioscrobbler.com":
                r = audioscrobbler_ws(url.path, q)
            elif host in ("post.audioscrobbler.com", "post2.audioscrobbler.com"):
                r = audioscrobbler_post(url.path, q, host)
            elif host == "en.wikipedia.org":
                r = wikipedia(url.path, q)
            elif host in ("lyricwiki.org", "lyrics.wikia.com"):
                r = lyricwiki(url.path, body)
            elif host in ("lyricsfly.com", "api.lyricsfly.com"):
                r = lyricsfly(url.path, q)
            elif host == "gdata.youtube.com":
                r = youtube(url.path, q)
            elif host in ("api.flickr.com", "www.flickr.com"):
                r = flickr(url.path, q)
            else:
                r = 502, "text/plain", "The stand-in does not answer for " + host
        except Exception as e:
            r = 500, "text/plain", "Stand-in error: %r" % e
        code, ctype, text = r
        data = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype if "charset" in ctype else ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.handle_one("GET")

    def do_POST(self):
        self.handle_one("POST")

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.requestline, args[1] if len(args) > 1 else ""))


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8081
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")
    with open(path, encoding="utf-8") as f:
        DATA.update(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("Stand-in services on http://127.0.0.1:%d/ (use it as http_proxy)" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
