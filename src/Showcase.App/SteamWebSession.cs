using Microsoft.Web.WebView2.Core;
using Showcase.Core.Steam;

namespace Showcase.App;

/// <summary>
/// Steam's store cookies, read through WebView2. The points-summary config page
/// (pointssummary/ajaxgetasyncconfig) carries an access token for the signed-in account; it is kept
/// in memory only. Nothing persists beyond WebView2's own cookie jar.
/// </summary>
public static class SteamWebSession
{
    /// <summary>
    /// The redirect sends the signed-in visitor straight back to the config page, where the probe
    /// can read the token.
    /// </summary>
    private const string LoginUrl = "https://store.steampowered.com/login/?redir=" +
                                    "pointssummary%2Fajaxgetasyncconfig&redir_ssl=1";

    /// <summary>
    /// Single permit: one page load at a time, and callers that wait behind it then find the fresh
    /// token in _cached.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static SteamWebToken? _cached;

    /// <summary>A probe for the sign-in window: reports the token once the config page is loaded, sending a
    /// cookieless visitor back to sign in first. Only the config URL counts.</summary>
    public static Func<CoreWebView2, Task<string?>> CreateLoginProbe()
    {
        // Per probe, so each sign-in window gets its own count; 0 and 1 pass, giving at most two
        // redirects.
        var loginRedirects = 0;
        return async web =>
        {
            if (!HiddenBrowser.IsPage(web.Source, "https://store.steampowered.com/pointssummary/ajaxgetasyncconfig")) return null;
            var token = SteamWebToken.FromConfigResponse(await HiddenBrowser.PageTextAsync(web) ?? "");
            if (token != null)
            {
                _cached = token;
                return token.Token;
            }

            // Not signed in: send the visitor through sign-in rather than stranding them; bounded, so a
            // broken page cannot loop.
            if (loginRedirects++ < 2) web.Navigate(LoginUrl);
            return null;
        };
    }

    /// <summary>
    /// The cookie-scoped token, at most one browser load wide, serialized so concurrent callers share one
    /// load.
    /// </summary>
    public static async Task<SteamWebToken?> GetTokenAsync(CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try
        {
            // A held token is reused while IsExpired with ten minutes is false; otherwise one page
            // load replaces it.
            if (_cached is { } held && !held.IsExpired(TimeSpan.FromMinutes(10))) return held;

            var (url, text) = await HiddenBrowser.ReadPageAsync("https://store.steampowered.com/pointssummary/ajaxgetasyncconfig", ct);
            // A load that ended on another page, such as sign-in, gives null rather than parsing
            // the wrong page.
            var token = HiddenBrowser.IsPage(url, "https://store.steampowered.com/pointssummary/ajaxgetasyncconfig") ? SteamWebToken.FromConfigResponse(text ?? "") : null;
            // Null is stored too, so a failed read clears an older token instead of leaving it in
            // use.
            _cached = token;
            return token;
        }
        finally
        {
            Gate.Release();
        }
    }

    public static void Forget() => _cached = null;

    public static Task SignOutAsync()
    {
        // Cleared first, so no in-memory token outlives sign-out even if cookie deletion fails.
        Forget();
        return HiddenBrowser.DeleteCookiesAsync(
            "https://store.steampowered.com", "https://steamcommunity.com",
            "https://login.steampowered.com", "https://help.steampowered.com");
    }
}
