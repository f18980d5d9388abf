/*
 * Drives the site's play, search, browse, load, playlist, shared-queue, bookmark, settings and
 * session pages over HTTP and checks both the responses and the database rows behind them. The
 * small helpers look up keys by name with direct SQL against the fixture's database, so tests can
 * address seeded rows without knowing their ids. OwnTracks adds a separate artist, album and
 * tracks once, so tests that rate, disable or queue tracks change those rows and not the seeded
 * ones. User5 adds a second account for checks that one user cannot see or change another's data.
 * Rows written by one test stay visible to the tests that run after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace CALRIBEX.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel with each other, which matters
    /// because these tests change shared database rows.
    /// </summary>
    [Collection("site")]
    public class PlaybackTests
    {
        readonly SiteFixture site;
        public PlaybackTests(SiteFixture site) { this.site = site; }

        /// <summary>
        /// Single() throws unless exactly one row has this name, so a missing or duplicated name
        /// fails the test here rather than in a later assertion.
        /// </summary>
        string Id(string track) => site.Sql("SELECT TrackId FROM tblTrack WHERE TrackName = '" + track + "'").Single()["TrackId"].ToString();
        string AlbumId(string album) => site.Sql("SELECT AlbumId FROM tblAlbum WHERE AlbumName = '" + album + "'").Single()["AlbumId"].ToString();
        string ArtistId(string artist) => site.Sql("SELECT ArtistId FROM tblArtist WHERE ArtistName = '" + artist + "'").Single()["ArtistId"].ToString();
        /// <summary>
        /// Returns the first column of the only row; callers unbox it to long, so a count or flag
        /// must come back as a 64-bit integer or the cast throws.
        /// </summary>
        object Cell(string query) => site.Sql(query).Single().Values.First();
        JsonElement Json(Browser b, string url) => JsonDocument.Parse(b.Get(url)).RootElement;

        /// <summary>This test class's own artist, album (with a cover) and two tracks, for the actions that change them;
        /// their files lie outside the synced share so that no sync touches them.</summary>
        void OwnTracks()
        {
            // Makes the method idempotent: once the artist exists nothing is inserted again, so
            // tests may call it in any order and any number of times.
            if (site.Sql("SELECT ArtistId FROM tblArtist WHERE ArtistName = 'Issue5 Band'").Any()) return;
            var file = Path.Combine(site.Work, "issue5", "song.mp3");
            Mp3.Write(file, "Issue5 Band", "Issue5 Album", "Issue5 Song", "Pop", 1, 2001, 10);
            site.Sql("INSERT INTO tblArtist(ArtistName, ArtistGenre) VALUES('Issue5 Band', 'Pop')");
            // AlbumHasCover is set to 1 here, while the second album added in the browse test
            // leaves it unset; that difference is what the artist listing is checked against.
            site.Sql("INSERT INTO tblAlbum(ArtistId, AlbumName, AlbumReleaseYear, AlbumHasCover) SELECT ArtistId, 'Issue5 Album', 2001, 1 FROM tblArtist WHERE ArtistName = 'Issue5 Band'");
            // The cross join borrows ShareId from the seeded 'Come Together' row, so the new
            // tracks belong to that track's share (reported as 'Music' by trackdisablecheck). The
            // union supplies number, name and duration: 1/'Issue5 Song'/10, 2/'Issue5 Tune'/8,
            // 3/Live/9, and every row points at the same file. One row is produced per union row
            // for each matching album and 'Come Together' pair, so exactly one of each is assumed.
            site.Sql("INSERT INTO tblTrack(ShareId, ArtistId, AlbumId, TrackNumber, TrackName, TrackFile, TrackDuration) SELECT t.ShareId, a.ArtistId, a.AlbumId, n, name, '" + file + "', d"
                + " FROM tblAlbum a, tblTrack t, (SELECT 1 n, 'Issue5 Song' name, 10 d UNION SELECT 2, 'Issue5 Tune', 8 UNION SELECT 3, '" + Live + "', 9) WHERE a.AlbumName = 'Issue5 Album' AND t.TrackName = 'Come Together'");
        }

        /// <summary>
        /// Holds double quotes and a backslash but no single quote, so it can be pasted into the
        /// SQL literals above while still exercising the escaping of JSON and script output; the
        /// shared queue, for example, must return it as name:'Issue5 "Live" \\ Take'.
        /// </summary>
        const string Live = "Issue5 \"Live\" \\ Take";

        /// <summary>A second, plain user (same password as the admin).</summary>
        Browser User5()
        {
            // Copying the admin's password hash and salt is what lets this account sign in with
            // the admin password; the existence check keeps repeated calls from adding a second
            // row.
            if (!site.Sql("SELECT UserId FROM tblUser WHERE UserName = 'issue5user'").Any())
                site.Sql("INSERT INTO tblUser(UserName, UserPasswordCrypt, UserSalt) SELECT 'issue5user', UserPasswordCrypt, UserSalt FROM tblUser WHERE UserName = 'admin'");
            // Each call signs in again and so returns a new browser with its own cookies and
            // session.
            return site.SignIn("issue5user", SiteFixture.AdminPassword);
        }

        [Fact]
        public void PlayStreamsATrackAndListsAnAlbum()
        {
            // The streamed body must match the MP3 file byte for byte, and the declared
            // Content-Length must equal the number of bytes received.
            var bytes = site.Admin.GetBytes("DB/Play.ashx?t=track&id=" + Id("Come Together"), out HttpResponseMessage r);
            Assert.Equal(File.ReadAllBytes(Path.Combine(site.Music, "Beatles", "Abbey Road", "01.mp3")), bytes);
            Assert.Equal("audio/mpeg", r.Content.Headers.ContentType.MediaType);
            Assert.Equal(bytes.Length, r.Content.Headers.ContentLength);

            // No t parameter is given here; an id with no track row must give 404 rather than an
            // error page.
            site.Admin.GetBytes("DB/Play.ashx?id=999999", out r);
            Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);

            // For an album the page returns an ASX list; the regex takes each REF HREF value, and
            // the text after "?id=" must be the album's track ids. For example
            // ".../DB/Play.ashx?id=12" yields "12". Both sides are sorted, so the order of entries
            // is not checked.
            var asx = site.Admin.Get("DB/Play.ashx?t=album&id=" + AlbumId("Abbey Road"));
            var refs = Regex.Matches(asx, "<REF HREF = \"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { Id("Come Together"), Id("Something") }.OrderBy(x => x), refs.Select(h => h.Substring(h.IndexOf("?id=") + 4)).OrderBy(x => x));
            // the list points at this site's player page
            Assert.All(refs, h => Assert.StartsWith(site.BaseUrl + "DB/Play.ashx?id=", h));
            // Follows a listed URL exactly as given, to show the link itself plays; the leading
            // "=" keeps an id such as 1 from matching a URL ending in "=21".
            var second = site.Admin.GetBytes(refs.Single(h => h.EndsWith("=" + Id("Something"))), out r);
            Assert.Equal(File.ReadAllBytes(Path.Combine(site.Music, "Beatles", "Abbey Road", "02.mp3")), second);
        }

        [Fact]
        public void UpdateCountsPlaysPastHalfRatesAndDisables()
        {
            // The whole test uses the class's own tracks because it rates and disables a track,
            // which would change what other tests expect of the seeded rows.
            OwnTracks();
            string id = Id("Issue5 Song"), album = AlbumId("Issue5 Album"), artist = ArtistId("Issue5 Band");
            string admin = Cell("SELECT UserId FROM tblUser WHERE UserName = 'admin'").ToString();
            string plays = "SELECT TrackPlayCount FROM tblTrack WHERE TrackId = " + id, history = "SELECT COUNT(*) FROM tblHistory WHERE TrackId = " + id + " AND UserId = " + admin;
            // Baselines are read first because earlier tests in the shared fixture may already
            // have counted plays or written history rows.
            long before = (long)Cell(plays), heard = (long)Cell(history);
            // Queues the track in the shared queue first, so the test can show that a counted play
            // removes it and a refused one does not.
            site.Admin.Get("DB/JSON/Playlist.aspx?a=sharedpoll&q=" + Uri.EscapeDataString("New|" + id + "|Issue5 Song|" + album + "|" + artist + "|Issue5 Band"));

            // 'Issue5 Song' lasts 10, so 5 seconds is exactly half and is refused with NOTOK;
            // neither the play count nor the shared queue changes.
            Assert.Contains("NOTOK", site.Admin.Get("DB/Update.aspx?a=trackplayed&id=" + id + "&tp=5"));
            Assert.Equal(before, (long)Cell(plays));
            Assert.Single(site.Sql("SELECT TrackId FROM tblPlaylistShared WHERE TrackId = " + id));

            // 6 seconds is past half of 10, so the play counts: the reply reports the queue entry
            // as removed, the count and the admin's history each grow by one, and the shared row
            // is gone.
            Assert.Equal("{Removed:" + id + ",\"status\":\"OK\"}", site.Admin.Get("DB/Update.aspx?a=trackplayed&id=" + id + "&tp=6"));
            Assert.Equal(before + 1, (long)Cell(plays));
            Assert.Equal(heard + 1, (long)Cell(history));
            Assert.Empty(site.Sql("SELECT TrackId FROM tblPlaylistShared WHERE TrackId = " + id));

            site.Admin.Get("DB/Update.aspx?a=rating&id=" + id + "&r=5");
            Assert.Equal(5L, Cell("SELECT TrackRating FROM tblTrack WHERE TrackId = " + id));
            // trackdisablecheck names the track and its share without changing anything; only
            // trackdisable sets the flag checked below, and the flag stays set for later tests.
            Assert.Equal("{Track:'Issue5 Song',Share:'Music'}", site.Admin.Get("DB/Update.aspx?a=trackdisablecheck&id=" + id));
            site.Admin.Get("DB/Update.aspx?a=trackdisable&id=" + id);
            Assert.Equal(1L, Cell("SELECT TrackDisabled FROM tblTrack WHERE TrackId = " + id));
        }

        [Fact]
        public void SearchFindsArtistsAlbumsAndTracks()
        {
            // Reads the Name of every entry in one result category ("artists", "albums" or
            // "tracks").
            string[] Names(JsonElement r, string kind) => r.GetProperty(kind).EnumerateArray().Select(e => e.GetProperty("Name").GetString()).ToArray();
            // Each query must match in one category only: the artist query finds no albums or
            // tracks, which shows the categories are searched separately.
            var r = Json(site.Admin, "DB/JSON/Search.aspx?q=beatles");
            Assert.Equal(new[] { "Beatles, The" }, Names(r, "artists"));
            Assert.Empty(Names(r, "albums"));
            Assert.Empty(Names(r, "tracks"));
            r = Json(site.Admin, "DB/JSON/Search.aspx?q=kind of");
            Assert.Equal(new[] { "Kind Of Blue" }, Names(r, "albums"));
            r = Json(site.Admin, "DB/JSON/Search.aspx?q=what");
            Assert.Equal(new[] { "So What" }, Names(r, "tracks"));
            Assert.Equal(Id("So What"), r.GetProperty("tracks")[0].GetProperty("Id").GetString());
            OwnTracks();
            // 'take' matches only the third own track, and its name must come back equal to Live
            // after JSON parsing, so the quotes and backslash were escaped correctly.
            Assert.Equal(new[] { Live }, Names(Json(site.Admin, "DB/JSON/Search.aspx?q=take"), "tracks"));
        }

        [Fact]
        public void BrowseListsArtistsWithCoveredAlbumsAndAlbums()
        {
            OwnTracks();
            // A second album of the own artist with a name needing escaping and no cover flag; the
            // artist listing must leave it out, and the album listing must still include it.
            site.Sql("INSERT INTO tblAlbum(ArtistId, AlbumName, AlbumReleaseYear) SELECT ArtistId, '" + Live + "', 2002 FROM tblArtist WHERE ArtistName = 'Issue5 Band'");
            var artists = Json(site.Admin, "DB/JSON/Browse.aspx?t=artist").GetProperty("result").EnumerateArray().ToList();
            var own = artists.Single(a => a.GetProperty("name").GetString() == "Issue5 Band");
            // The artist entry's albums array holds ids, and only the covered album's id is
            // expected in it.
            Assert.Equal(int.Parse(AlbumId("Issue5 Album")), own.GetProperty("albums").EnumerateArray().Single().GetInt32());
            Assert.Empty(artists.Single(a => a.GetProperty("name").GetString() == "Beatles, The").GetProperty("albums").EnumerateArray());

            var all = Json(site.Admin, "DB/JSON/Browse.aspx?t=album").GetProperty("result").EnumerateArray().Select(a => a.GetProperty("name").GetString()).ToList();
            Assert.Contains("Abbey Road", all);
            Assert.Contains("Kind Of Blue", all);
            Assert.Contains(Live, all);
            // With id set to an artist id, the album listing is limited to that artist; Single()
            // requires that artist to have exactly one album.
            var one = Json(site.Admin, "DB/JSON/Browse.aspx?t=album&id=" + ArtistId("Miles Davis")).GetProperty("result").EnumerateArray().Single();
            Assert.Equal("Kind Of Blue", one.GetProperty("name").GetString());
            Assert.Equal(1959, one.GetProperty("releaseYear").GetInt32());
            Assert.False(one.GetProperty("hasCover").GetBoolean());
        }

        [Fact]
        public void LoadGivesTracksByIdArtistAlbumRatingAndDirectory()
        {
            string come = Id("Come Together"), some = Id("Something"), beatles = ArtistId("Beatles, The"), abbey = AlbumId("Abbey Road");
            // Matches both {"id":12 and {id:12 forms, so it works whichever way the page writes
            // its keys; for example '{"id":12,' yields "12". The order of matches is kept, so
            // callers compare order too.
            string[] Ids(string url) => Regex.Matches(site.Admin.Get("DB/JSON/Load.aspx?" + url), "\\{\"?id\"?:(\\d+)").Select(m => m.Groups[1].Value).ToArray();

            var track = Json(site.Admin, "DB/JSON/Load.aspx?t=track&id=" + come).GetProperty("result")[0];
            Assert.Equal("Come Together", track.GetProperty("name").GetString());
            Assert.Equal("Beatles, The", track.GetProperty("artistName").GetString());
            // The ids are requested as Something then Come Together but come back in the other
            // order, so the result order does not follow the request.
            Assert.Equal(new[] { come, some }, Ids("t=tracks&id=" + some + "," + come));
            // With the same artist, r=3 keeps both tracks while r=4 returns none; the album
            // listing is checked against r=4 the same way.
            Assert.Equal(new[] { come, some }, Ids("t=artisttracks&id=" + beatles + "&r=3"));
            Assert.Empty(Ids("t=artisttracks&id=" + beatles + "&r=4"));
            Assert.Equal(new[] { come, some }, Ids("t=albumtracks&id=" + abbey));
            Assert.Empty(Ids("t=albumtracks&id=" + abbey + "&r=4"));
            Assert.Equal(new[] { come }, Ids("t=artist&id=" + beatles));
            Assert.Empty(Json(site.Admin, "DB/JSON/Load.aspx?t=tracks&id=999999").GetProperty("result").EnumerateArray());
            Assert.Empty(Json(site.Admin, "DB/JSON/Load.aspx?t=album&id=999999").GetProperty("result").EnumerateArray());

            var album = Json(site.Admin, "DB/JSON/Load.aspx?t=album&id=" + abbey).GetProperty("result")[0];
            Assert.Equal("Abbey Road", album.GetProperty("name").GetString());
            Assert.Equal("Rock", album.GetProperty("genre").GetString());
            // Album tracks come back in album order with their durations, 20 then 12.
            Assert.Equal(new[] { 20, 12 }, album.GetProperty("tracks").EnumerateArray().Select(t => t.GetProperty("trackDuration").GetInt32()));
            OwnTracks();
            // Index 2 is the third own track, number 3, whose name must survive the album JSON
            // unchanged.
            Assert.Equal(Live, Json(site.Admin, "DB/JSON/Load.aspx?t=album&id=" + AlbumId("Issue5 Album")).GetProperty("result")[0].GetProperty("tracks")[2].GetProperty("trackName").GetString());

            // The directory path is URL-escaped because it contains separators; id then lists
            // positions within that directory, not track ids: id=1 gives Something alone, id=0,1
            // gives both tracks.
            var dir = Uri.EscapeDataString(Path.Combine(site.Music, "Beatles", "Abbey Road"));
            Assert.Equal(new[] { some }, Ids("t=directory&d=" + dir + "&id=1"));
            Assert.Equal(new[] { come, some }, Ids("t=directory&d=" + dir + "&id=0,1"));
        }

        [Fact]
        public void PlaylistsAreSavedReplacedLoadedAndDeleted()
        {
            string come = Id("Come Together"), some = Id("Something"), what = Id("So What");
            // Lists a playlist's track ids in insertion (rowid) order, joined by commas; an empty
            // or missing list gives "".
            string tracks(string list) => string.Join(",", site.Sql("SELECT TrackId FROM tblPlaylistTrack WHERE PlaylistId = " + list + " ORDER BY rowid").Select(r => r["TrackId"].ToString()));

            // s=false saves the list as not shared; the reply's id is kept as text because it is
            // pasted into URLs and SQL below.
            var id = Json(site.Admin, "DB/JSON/Playlist.aspx?a=save&n=" + Uri.EscapeDataString("Issue5's List") + "&s=false&tid=" + come + "," + some).GetProperty("id").GetInt32().ToString();
            Assert.Equal(come + "," + some, tracks(id));
            // Saving with an existing id replaces the tracks and returns the same id; the name
            // sent with it is not applied, since the list still reads "Issue5's List" afterwards.
            Assert.Equal(id, Json(site.Admin, "DB/JSON/Playlist.aspx?a=save&id=" + id + "&n=Issue5 List&s=false&tid=" + what).GetProperty("id").GetInt32().ToString());
            Assert.Equal(what, tracks(id));

            var mine = Json(site.Admin, "DB/JSON/Playlist.aspx?a=get").GetProperty("result").EnumerateArray().Single(p => p.GetProperty("id").GetInt32().ToString() == id);
            Assert.Equal("Issue5's List", mine.GetProperty("name").GetString());
            Assert.False(mine.GetProperty("shared").GetBoolean());
            // The other user's list must not include the admin's list.
            Assert.DoesNotContain("Issue5's List", User5().Get("DB/JSON/Playlist.aspx?a=get"));
            // another user's save and delete leave the list alone
            Assert.NotEqual(id, Json(User5(), "DB/JSON/Playlist.aspx?a=save&id=" + id + "&n=Theirs&s=false&tid=" + come).GetProperty("id").GetInt32().ToString());
            User5().Get("DB/JSON/Playlist.aspx?a=delete&id=" + id);
            Assert.Equal(what, tracks(id));

            var loaded = Json(site.Admin, "DB/JSON/Playlist.aspx?a=load&id=" + id).GetProperty("result").EnumerateArray().Single();
            Assert.Equal("So What", loaded.GetProperty("name").GetString());
            Assert.Equal("Miles Davis", loaded.GetProperty("artistName").GetString());
            OwnTracks();
            // A list name with double quotes and braces, checked below to come back as literal
            // text in the list of playlists.
            var live = Json(site.Admin, "DB/JSON/Playlist.aspx?a=save&n=" + Uri.EscapeDataString("Issue5 \"Live\" {2}") + "&s=false&tid=" + Id(Live)).GetProperty("id").GetInt32();
            Assert.Equal(Live, Json(site.Admin, "DB/JSON/Playlist.aspx?a=load&id=" + live).GetProperty("result")[0].GetProperty("name").GetString());
            Assert.Contains(Json(site.Admin, "DB/JSON/Playlist.aspx?a=get").GetProperty("result").EnumerateArray(), p => p.GetProperty("name").GetString() == "Issue5 \"Live\" {2}");
            // An empty tid keeps the list and its id but removes all of its tracks.
            Assert.Equal(id, Json(site.Admin, "DB/JSON/Playlist.aspx?a=save&id=" + id + "&n=Issue5 List&s=false&tid=").GetProperty("id").GetInt32().ToString());
            Assert.Equal("", tracks(id));

            // Deleting by the owner removes the playlist row and leaves no track rows behind.
            Assert.Contains("OK", site.Admin.Get("DB/JSON/Playlist.aspx?a=delete&id=" + id));
            Assert.Empty(site.Sql("SELECT PlaylistId FROM tblPlaylist WHERE PlaylistId = " + id));
            Assert.Equal("", tracks(id));
        }

        [Fact]
        public void SharedQueueIsPolledWithNewThenRemoved()
        {
            OwnTracks();
            // The expected queue entry text: unquoted keys, single-quoted strings, and the name of
            // the user who queued the track.
            string id = Id("Issue5 Tune"), entry = "user:'admin',id:" + id + ",name:'Issue5 Tune',albumId:" + AlbumId("Issue5 Album") + ",artistId:" + ArtistId("Issue5 Band") + ",artistName:'Issue5 Band'";
            // A q value of "New|id|name|albumId|artistId|artistName" adds a track; "Removed|id"
            // removes one. The value is escaped because names may hold spaces and quotes.
            var poll = site.Admin.Get("DB/JSON/Playlist.aspx?a=sharedpoll&q=" + Uri.EscapeDataString("New|" + id + "|Issue5 Tune|" + AlbumId("Issue5 Album") + "|" + ArtistId("Issue5 Band") + "|Issue5 Band"));
            Assert.StartsWith("{Queue:[", poll);
            Assert.Contains(entry, poll);
            // A different user sees the admin's entry, so the queue is shared between users.
            Assert.Contains(entry, User5().Get("DB/JSON/Playlist.aspx?a=sharedload"));
            string live = Id(Live), queued = site.Admin.Get("DB/JSON/Playlist.aspx?a=sharedpoll&q=" + Uri.EscapeDataString("New|" + live + "|" + Live + "|" + AlbumId("Issue5 Album") + "|" + ArtistId("Issue5 Band") + "|Issue5 Band"));
            // In the single-quoted output the backslash is doubled while the double quotes are
            // left as they are.
            Assert.Contains("name:'Issue5 \"Live\" \\\\ Take'", queued);
            site.Admin.Get("DB/JSON/Playlist.aspx?a=sharedpoll&q=" + Uri.EscapeDataString("Removed|" + live));
            // The second user removes an entry the admin added, so removal is not limited to the
            // user who queued it.
            poll = User5().Get("DB/JSON/Playlist.aspx?a=sharedpoll&q=" + Uri.EscapeDataString("Removed|" + id));
            // The trailing comma keeps a longer id that starts with the same digits from matching.
            Assert.DoesNotContain("id:" + id + ",", poll);
            Assert.Empty(site.Sql("SELECT TrackId FROM tblPlaylistShared WHERE TrackId = " + id));
        }

        [Fact]
        public void SharedPollDropsOldEntriesOnlyWhenSetToTime()
        {
            OwnTracks();
            string id = Id("Issue5 Tune"), add = Uri.EscapeDataString("New|" + id + "|Issue5 Tune|" + AlbumId("Issue5 Album") + "|" + ArtistId("Issue5 Band") + "|Issue5 Band");
            // Adds the track, backdates its row to 2000, polls without a q value, records whether
            // the row vanished, then removes it so the next call starts from an empty queue.
            bool OldOneDropped(SiteFixture s)
            {
                s.Admin.Get("DB/JSON/Playlist.aspx?a=sharedpoll&q=" + add);
                s.Sql("UPDATE tblPlaylistShared SET DateAdded = '2000-01-01 00:00:00' WHERE TrackId = " + id);
                s.Admin.Get("DB/JSON/Playlist.aspx?a=sharedpoll");
                bool dropped = !s.Sql("SELECT TrackId FROM tblPlaylistShared WHERE TrackId = " + id).Any();
                s.Admin.Get("DB/JSON/Playlist.aspx?a=sharedpoll&q=" + Uri.EscapeDataString("Removed|" + id));
                return dropped;
            }

            // With the site's default setting, SharedRemoveTrack=Played, an old entry survives a
            // poll.
            Assert.False(OldOneDropped(site));
            // Copies the site with the setting switched to Time; the Replace changes nothing if
            // the config text differs, and then the assertion below fails. Disposing the copy ends
            // it after the check.
            using (var timed = SiteFixture.Copy(site.Root, s => s.EditConfig(config => config.Replace("key=\"SharedRemoveTrack\" value=\"Played\"", "key=\"SharedRemoveTrack\" value=\"Time\""))))
            {
                // The copy needs its own admin sign-in; the browser of the main site belongs to
                // the other instance.
                timed.Admin = timed.SignIn(SiteFixture.AdminName, SiteFixture.AdminPassword);
                Assert.True(OldOneDropped(timed));
            }
        }

        [Fact]
        public void BookmarksAreAddedListedAndDeletedByTheirOwnerOnly()
        {
            var list = site.Admin.Get("DB/JSON/Bookmarks.aspx?a=add&u=" + Uri.EscapeDataString("media.example/issue5") + "&n=" + Uri.EscapeDataString("Issue5's Mark") + "&c=2");
            Assert.Contains("Name:'Issue5\\'s Mark',Url:'http://media.example/issue5'", list);
            Assert.Contains("Url:'https://media.example/kept'", site.Admin.Get("DB/JSON/Bookmarks.aspx?a=add&u=" + Uri.EscapeDataString("https://media.example/kept") + "&n=Issue5 Kept&c=2"));
            // The apostrophe is doubled to form the SQL literal.
            var id = Cell("SELECT BookmarkId FROM tblBookmark WHERE BookmarkName = 'Issue5''s Mark'").ToString();

            var other = User5();
            // Another user's delete returns that user's own list, without the admin's bookmark,
            // and the bookmark still exists for the admin afterwards.
            Assert.DoesNotContain("Issue5\\'s Mark", other.Get("DB/JSON/Bookmarks.aspx?a=delete&id=" + id));
            Assert.Contains("Issue5\\'s Mark", site.Admin.Get("DB/JSON/Bookmarks.aspx"));
            Assert.DoesNotContain("Issue5\\'s Mark", site.Admin.Get("DB/JSON/Bookmarks.aspx?a=delete&id=" + id));
        }

        [Fact]
        public void SettingsSaveLastFmEncryptedAndSignInReadsItBack()
        {
            var user = User5();
            // The password is sent with a leading and a trailing space and a pipe; the stored
            // value decrypts to it without the spaces.
            user.Get("DB/JSON/Settings.aspx?a=save&LastFmUser=" + Uri.EscapeDataString("o'issue5 \"fm\"") + "&LastFmPassword=" + Uri.EscapeDataString(" pass|word ") + "&LastFmEnabled=true");
            var stored = Cell("SELECT LastFmPasswordCrypt FROM tblUser WHERE UserName = 'issue5user'").ToString();
            var config = File.ReadAllText(Path.Combine(site.Root, "Web.config"));
            string Setting(string key) => Regex.Match(config, "key=\"" + key + "\" value=\"([^\"]*)\"").Groups[1].Value;
            using (var aes = Aes.Create())
            {
                // Key and IV come from the RijndaelKey and RijndaelIV app settings in Web.config,
                // both Base64; DecryptCbc uses PKCS7 padding by default, so the stored Base64 must
                // be AES-CBC ciphertext under that key and IV.
                aes.Key = Convert.FromBase64String(Setting("RijndaelKey"));
                aes.IV = Convert.FromBase64String(Setting("RijndaelIV"));
                Assert.Equal("pass|word", System.Text.Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(stored), aes.IV)));
            }

            var load = Json(user, "DB/JSON/Settings.aspx?a=load");
            Assert.Equal("o'issue5 \"fm\"", load.GetProperty("LastFmUser").GetString());
            // Loading settings returns the user name and flag but never the password, which comes
            // back empty.
            Assert.Equal("", load.GetProperty("LastFmPassword").GetString());
            Assert.True(load.GetProperty("LastFmEnabled").GetBoolean());

            // a save without a password keeps the stored one
            user.Get("DB/JSON/Settings.aspx?a=save&LastFmUser=issue5fm&LastFmEnabled=false");
            Assert.Equal(stored, Cell("SELECT LastFmPasswordCrypt FROM tblUser WHERE UserName = 'issue5user'"));
            Assert.False(Json(user, "DB/JSON/Settings.aspx?a=load").GetProperty("LastFmEnabled").GetBoolean());

            // signing in decrypts the stored password into the ticket
            var again = User5();
            // The new sign-in must neither show the wrong-user message nor stay on Auth.aspx.
            Assert.DoesNotContain("Wrong user name", again.Html);
            Assert.DoesNotContain("Auth.aspx", again.Url.AbsolutePath);

            // Theme is saved through its own action and read back by the same load call.
            user.Get("DB/JSON/Settings.aspx?a=settheme&t=blue");
            Assert.Equal("blue", Json(user, "DB/JSON/Settings.aspx?a=load").GetProperty("Theme").GetString());
        }

        [Fact]
        public void SessionKeepsAValueOrSetsACookieForHours()
        {
            var b = User5();
            // With p=false the value is kept in the server session, which shows up as an
            // ASP.NET_SessionId cookie.
            Assert.Equal("{\"status\":\"OK\"}", b.Get("DB/JSON/Session.aspx?k=issue5&v=kept&p=false"));
            Assert.NotNull(b.Cookies.GetCookies(new Uri(site.BaseUrl))["ASP.NET_SessionId"]);

            // With p=true the value is set as a cookie named after k that expires after h hours.
            b.Get("DB/JSON/Session.aspx?k=issue5c&v=abc&p=true&h=5");
            var c = b.Cookies.GetCookies(new Uri(site.BaseUrl))["issue5c"];
            Assert.Equal("abc", c.Value);
            // The bound allows six minutes either side of five hours, for clock and request time.
            Assert.InRange(c.Expires.ToUniversalTime(), DateTime.UtcNow.AddHours(4.9), DateTime.UtcNow.AddHours(5.1));
        }
    }
}
