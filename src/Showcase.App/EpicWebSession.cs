using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Showcase.Core.Epic;

namespace Showcase.App;

/// <summary>
/// Signing in to Epic inside the hidden Chromium window. After a sign-in, the account redirect
/// URL answers with the authorization code in its page.
/// </summary>
public static class EpicWebSession
{
    private const string AccountRedirect = "https://www.epicgames.com/id/api/redirect?clientId=EPIC_CLIENT_ID&responseType=code";

    /// <summary>
    /// While the window is on the account redirect, returns the code that the page carries. If the
    /// page has no code, the probe sends the window back to the login page, at most twice.
    /// </summary>
    public static Func<CoreWebView2, Task<string?>> CreateLoginProbe()
    {
        // The counter is captured per probe, so each probe from this method gets its own limit of
        // two, and a new probe starts again at zero.
        int loginRedirects = 0;
        return async web =>
        {
            // On any other page the probe returns null without reading the page.
            if (!HiddenBrowser.IsPage(web.Source, AccountRedirect))
            {
                return null;
            }
            string page = await HiddenBrowser.PageTextAsync(web);
            string? code = EpicAuth.ExtractCode(page);
            if (code != null)
            {
                return code;
            }
            // The cap stops an endless back-and-forth when the redirect keeps answering without a
            // code. After two tries the probe only returns null.
            if (loginRedirects < 2)
            {
                loginRedirects++;
                web.Navigate(EpicAuth.LoginUrl);
            }
            return null;
        };
    }

    /// <summary>
    /// Loads the account redirect URL in the hidden Chromium window and reads the code out of the
    /// finished page.
    /// </summary>
    public static async Task<string?> GetAuthorizationCodeAsync(CancellationToken ct)
    {
        (string url, string text) = await HiddenBrowser.ReadPageAsync(AccountRedirect, ct);
        // If the window ended up on a different page, the result is null instead of parsing that
        // page's text.
        return HiddenBrowser.IsPage(url, AccountRedirect) ? EpicAuth.ExtractCode(text) : null;
    }

    /// <summary>
    /// Deletes Epic's cookies from the hidden browser's profile.
    /// </summary>
    public static Task SignOutAsync() => HiddenBrowser.DeleteCookiesAsync(
        "https://www.epicgames.com", "https://epicgames.com",
        "https://store.epicgames.com", "https://login.epicgames.com");
}
