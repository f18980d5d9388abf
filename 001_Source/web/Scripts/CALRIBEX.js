window.CALRIBEX = window.CALRIBEX || {};

// Saves the theme for the user, keeps it in the CALRIBEXTheme cookie and restyles the page.
window.CALRIBEX.SetTheme = function (theme) {
    var get = function (url) {
        var request = new XMLHttpRequest();
        request.open("GET", url, true);
        request.send(null);
    };
    get("DB/JSON/Settings.aspx?a=settheme&t=" + encodeURIComponent(theme));
    get("DB/JSON/Session.aspx?k=CALRIBEXTheme&v=" + encodeURIComponent(theme) + "&p=true&h=8760");
    document.getElementById("themeCss").href = "Css/themes/" + theme + ".css";
};
