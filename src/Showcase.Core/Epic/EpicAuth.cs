using System.Text;
using System.Text.Json;
using Showcase.Core.Storage;
using Showcase.Core.Sync;
using Showcase.Core.Util;

namespace Showcase.Core.Epic;

/// <summary>
/// The Epic Games sign-in: the account redirect page shows an authorization code once signed in,
/// which is exchanged for tokens. When the kept refresh token stops working, a fresh code comes
/// from the embedded browser's session.
/// </summary>
public sealed class EpicAuth(SettingsStore settings, Func<CancellationToken, Task<string?>> webCode)
{
    private const string Client = "EPIC_CLIENT_ID";
    private const string AccountRedirect = "https://www.epicgames.com/id/api/redirect?clientId=" + Client + "&responseType=code";
    private const string TokenUrl = "https://account-public-service-prod.ol.epicgames.com/account/api/oauth/token";

    /// <summary>The login page, which returns to the account redirect and its code.</summary>
    public static string LoginUrl { get; } = "https://www.epicgames.com/id/login?redirectUrl=" + Uri.EscapeDataString(AccountRedirect);

    /// <summary>The authorizationCode of the redirect page's JSON; null when it is null, absent or not that JSON.</summary>
    public static string? ExtractCode(string text) => Http.ParseJson(text).Str("authorizationCode");

    public bool IsLoggedIn => settings.Load().EpicRefreshToken is not null;

    /// <summary>Exchanges a code for tokens and stores the account's display name.</summary>
    public Task LoginWithCodeAsync(string code, CancellationToken ct) => CodeAsync(code.Trim(), ct);

    public void Logout() => settings.Update(s => s.EpicRefreshToken = s.EpicAccountId = s.EpicDisplayName = null);

    /// <summary>A fresh access token: by refresh, else by a new code from the browser session.</summary>
    public Task<string> GetAccessTokenAsync(CancellationToken ct) => Http.RefreshOrCodeAsync(settings.Load().EpicRefreshToken,
        refresh => TokenAsync([new("grant_type", "refresh_token"), new("refresh_token", refresh), new("token_type", "eg1")], ct),
        webCode, code => CodeAsync(code, ct), "Epic Games signed you out: sign in to Epic again in Accounts.", ct);

    private Task<string> CodeAsync(string code, CancellationToken ct) =>
        TokenAsync([new("grant_type", "authorization_code"), new("code", code), new("token_type", "eg1")], ct);

    private async Task<string> TokenAsync(KeyValuePair<string, string>[] form, CancellationToken ct)
    {
        string basic = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Client + ":" + Client));
        JsonElement token = await Http.PostFormAsync(TokenUrl, form, ct, basic);
        settings.Update(s =>
        {
            s.EpicRefreshToken = token.Str("refresh_token");
            s.EpicAccountId = token.Str("account_id");
            s.EpicDisplayName = token.Str("displayName") ?? s.EpicDisplayName;
        });
        return token.Str("access_token") ?? throw new LibrarySyncException("Epic gave no access token.");
    }
}
