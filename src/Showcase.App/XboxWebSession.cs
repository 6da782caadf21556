using Microsoft.Web.WebView2.Core;
using Showcase.Core.Xbox;

namespace Showcase.App;

/// <summary>
/// The Xbox (Microsoft account) sign-in, run in a WebView2 browser; the authorization code is taken from
/// the sign-in redirect.
/// </summary>
public static class XboxWebSession
{
    /// <summary>The authorization code, or null when no redirect was captured.</summary>
    public static async Task<string?> GetAuthorizationCodeAsync(CancellationToken ct)
    {
        var redirect = await HiddenBrowser.CaptureRedirectAsync(XboxAuth.AuthorizeUrl, XboxAuth.IsRedirect, ct);
        // No captured redirect gives null without parsing.
        return redirect == null ? null : XboxAuth.CodeFromRedirect(redirect);
    }

    /// <summary>
    /// Nothing is cached here, so sign-out only clears the Microsoft account and Xbox sites'
    /// cookies.
    /// </summary>
    public static Task SignOutAsync() => HiddenBrowser.DeleteCookiesAsync(
        "https://login.live.com", "https://login.microsoftonline.com", "https://account.live.com",
        "https://account.microsoft.com", "https://www.xbox.com");
}
