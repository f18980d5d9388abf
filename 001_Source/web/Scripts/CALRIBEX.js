window.CALRIBEX = window.CALRIBEX || {};

// Saves the theme for the user, keeps it in the CALRIBEXTheme cookie and restyles the page.
window.CALRIBEX.SetTheme = function (theme) {
    CALRIBEX.Get("DB/JSON/Settings.aspx?a=settheme&t=" + encodeURIComponent(theme));
    CALRIBEX.Get("DB/JSON/Session.aspx?k=CALRIBEXTheme&v=" + encodeURIComponent(theme) + "&p=true&h=8760");
    document.getElementById("themeCss").href = "Css/themes/" + theme + ".css";
    if (CALRIBEX.Player) CALRIBEX.Player.SetTheme(theme);
};

window.CALRIBEX.Get = function (url) {
    var request = new XMLHttpRequest();
    request.open("GET", url, true);
    request.send(null);
};

// The Silverlight player (its scriptable object "basic") plays the tracks checked in Load.aspx,
// reports each play and moves through the list; it starts with shuffle and repeat on.
window.CALRIBEX.Tracks = [];
window.CALRIBEX.Current = -1;
window.CALRIBEX.TrackId = null;
window.CALRIBEX.Shuffle = true;
window.CALRIBEX.Repeat = true;

window.CALRIBEX.PlayerLoaded = function (sender) {
    var basic = CALRIBEX.Player = sender.getHost().Content.basic;
    basic.addEventListener("MediaEnded", function (s, e) {
        CALRIBEX.Played(e);
        if (e.PrevTrackEndedNaturally) CALRIBEX.Next();
    });
    basic.addEventListener("Next", function () { CALRIBEX.Next(); });
    basic.addEventListener("Prev", function () { CALRIBEX.Prev(); });
    basic.addEventListener("SetShuffle", function (s, e) { CALRIBEX.Shuffle = e.SwitchStatus; });
    basic.addEventListener("SetRepeat", function (s, e) { CALRIBEX.Repeat = e.SwitchStatus; });
    basic.SetTheme(/themes\/([^\/]*)\.css/.exec(document.getElementById("themeCss").href)[1]);
};

window.CALRIBEX.Played = function (e) {
    if (CALRIBEX.TrackId == null) return;
    CALRIBEX.Get("DB/Update.aspx?a=trackplayed&id=" + CALRIBEX.TrackId + "&tp=" + e.PrevTrackPlayTime);
    CALRIBEX.Get("DB/JSON/Scrobble.aspx?mode=submit&id=" + CALRIBEX.TrackId + "&ts=" + e.PrevTrackStartTime + "&tp=" + e.PrevTrackPlayTime);
};

window.CALRIBEX.Play = function (index) {
    var id = CALRIBEX.Tracks[index];
    // Load reports the track it stops (MediaEnded) before the new one starts
    CALRIBEX.Player.Load(location.href.replace(/[^\/]*$/, "") + "DB/Play.ashx?id=" + id, true);
    CALRIBEX.Current = index;
    CALRIBEX.TrackId = id;
    CALRIBEX.Get("DB/JSON/Scrobble.aspx?mode=nowplaying&id=" + id);
};

window.CALRIBEX.Next = function () {
    var count = CALRIBEX.Tracks.length;
    var index = CALRIBEX.Shuffle ? Math.floor(Math.random() * count) : CALRIBEX.Current + 1;
    if (index >= count) {
        if (!CALRIBEX.Repeat) return;
        index = 0;
    }
    CALRIBEX.Play(index);
};

window.CALRIBEX.Prev = function () {
    var index = CALRIBEX.Current - 1;
    if (index < 0) {
        if (!CALRIBEX.Repeat) return;
        index = CALRIBEX.Tracks.length - 1;
    }
    CALRIBEX.Play(index);
};

window.CALRIBEX.PlayChecked = function (doc) {
    var boxes = doc.getElementsByTagName("input");
    CALRIBEX.Tracks = [];
    for (var i = 0; i < boxes.length; i++) {
        if (boxes[i].type == "checkbox" && boxes[i].checked) CALRIBEX.Tracks.push(boxes[i].value);
    }
    if (CALRIBEX.Tracks.length > 0) CALRIBEX.Play(0);
};
