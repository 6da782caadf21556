using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Showcase.App;

/// <summary>
/// Reads Nintendo eShop purchase history through the shared hidden browser, and recognises a
/// sign-in finished in the log-in window.
/// </summary>
public static class NintendoWebSession
{
    public static readonly string HistoryUrl = HistoryPage(1);

    private const string SessionUrl = "https://ec.nintendo.com/api/auth/session";

    // We read the page's own data: Next.js already sends the purchase history with the page, so no extra
    // network call is needed. This takes every record the page holds that carries a transaction id,
    // wherever it sits, once each.
    private const string Extract = /* lang=js */ """
        (() => {
          const text = (self.__next_f || []).map(x => x && x[1]).filter(x => typeof x === 'string').join('');
          const found = [], seen = new Set();
          const visit = v => {
            if (Array.isArray(v)) { for (const x of v) visit(x); return; }
            if (!v || typeof v !== 'object') return;
            if (typeof v.transactionId === 'string') {
              if (!seen.has(v.transactionId)) { seen.add(v.transactionId); found.push(v); }
              return;
            }
            for (const k in v) visit(v[k]);
          };
          for (const line of text.split('\n')) {
            const i = line.indexOf(':');
            if (i < 0) continue;
            const rest = line.slice(i + 1);
            if (rest[0] !== '[' && rest[0] !== '{') continue;
            try { visit(JSON.parse(rest)); } catch (e) { }
          }
          return JSON.stringify(found);
        })()
        """;

    // The page's own request for its session data.
    private const string SessionFromPage = /* lang=js */ """
        (() => { try { const x = new XMLHttpRequest(); x.open('GET', '/api/auth/session', false); x.send(); return x.responseText; }
                 catch (e) { return ''; } })()
        """;

    private static string HistoryPage(int page) => $"https://ec.nintendo.com/my/transactions/{page}";

    /// <returns>The page's purchase history as JSON, or null if we aren't signed in (or were sent to another site).</returns>
    public static async Task<string?> ReadHistoryPageAsync(int page, CancellationToken ct)
    {
        // Only the first page pays for the session check. Later pages still return null through
        // the host check below if the sign-in has lapsed.
        if (page == 1 && !await IsSignedInAsync(ct))
            return null;

        (string? finalUrl, string? result) = await HiddenBrowser.RunOnPageAsync(HistoryPage(page), Extract, ct);
        // A null final address also counts as not signed in, as does any address off
        // ec.nintendo.com.
        if (finalUrl == null || !Uri.TryCreate(finalUrl, UriKind.Absolute, out Uri? redirectedTo) || redirectedTo.Host != "ec.nintendo.com")
            return null;  // bounced to the login page

        // Signed in, but the script gave nothing back: treat it as an empty history rather than a
        // signed-out one.
        return result ?? "[]";
    }

    private static async Task<bool> IsSignedInAsync(CancellationToken ct)
    {
        (string finalUrl, string? body) = await HiddenBrowser.ReadPageAsync(SessionUrl, ct);
        // Being sent anywhere other than the session endpoint means there is no session.
        if (!HiddenBrowser.IsPage(finalUrl, SessionUrl))
            return false;

        string data = body?.Trim() ?? "";
        // An empty body or "{}" means no one is signed in. Any other body counts as a session.
        return data != "{}" && data != "";
    }

    /// <summary>
    /// Recognises a sign-in that finished in the log-in window.
    /// </summary>
    public static Func<CoreWebView2, Task<string?>> CreateLoginProbe() => async web =>
    {
        // The script's relative request resolves against the current page, so only probe once the
        // window is on the store's own host.
        if (!Uri.TryCreate(web.Source, UriKind.Absolute, out Uri? current) || current.Host != "ec.nintendo.com")
            return null;

        // ExecuteScriptAsync hands back the result JSON-encoded, so the string arrives quoted and
        // is decoded once here.
        string? session = JsonSerializer.Deserialize<string>(await web.ExecuteScriptAsync(SessionFromPage))?.Trim();
        // Length > 2 rules out "{}" and the empty string the script returns on failure.
        return session is { Length: > 2 } && session.StartsWith('{') ? "signed-in" : null;
    };

    /// <summary>
    /// Clears the accounts site as well as the store, so the next sign-in starts from scratch.
    /// </summary>
    public static Task SignOutAsync() => HiddenBrowser.DeleteCookiesAsync(
        "https://ec.nintendo.com", "https://accounts.nintendo.com");
}
