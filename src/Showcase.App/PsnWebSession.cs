/*
 * Gets a sign-in code by running the authorize address in the hidden browser until a matching
 * redirect appears, then reads the code from it; signing out clears cookies on the listed account
 * and store sites.
 */
using Showcase.Core.Psn;

namespace Showcase.App;

public static class PsnWebSession
{
    public static async Task<string?> GetAuthorizationCodeAsync(CancellationToken ct)
    {
        Uri? redirect = await HiddenBrowser.CaptureRedirectAsync(PsnAuth.AuthorizeUrl, PsnAuth.IsRedirect, ct);
        return redirect == null ? null : PsnAuth.CodeFromRedirect(redirect);
    }

    public static Task SignOutAsync() => HiddenBrowser.DeleteCookiesAsync(
        "https://ca.account.sony.com", "https://my.account.sony.com", "https://account.sony.com",
        "https://www.playstation.com", "https://store.playstation.com", "https://id.sonyentertainmentnetwork.com");
}
