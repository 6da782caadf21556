using System.Text.Json;
using Showcase.Core.Storage;
using Showcase.Core.Sync;
using Showcase.Core.Util;

namespace Showcase.Core.Xbox;

/// <summary>
/// The Xbox sign-in: a Microsoft account code becomes a Microsoft token, then an Xbox user token,
/// then an XSTS token whose claims name the user (uhs, xuid, gamertag).
/// </summary>
public sealed class XboxAuth(SettingsStore settings, Func<CancellationToken, Task<string?>> webCode)
{
    private const string ClientId = "0000000048093EE3";
    private const string Redirect = "https://login.live.com/oauth20_desktop.srf";
    private const string Scope = "service::user.auth.xboxlive.com::MBI_SSL";

    public static string AuthorizeUrl { get; } =
        $"https://login.live.com/oauth20_authorize.srf?client_id={ClientId}&response_type=code&redirect_uri={Uri.EscapeDataString(Redirect)}&scope={Uri.EscapeDataString(Scope)}";

    /// <summary>True for the desktop redirect page the sign-in ends on.</summary>
    public static bool IsRedirect(Uri uri) => uri.Host == "login.live.com" && uri.AbsolutePath == "/oauth20_desktop.srf";

    /// <summary>The <c>code</c> of the redirect; null when it carries none (e.g. an error).</summary>
    public static string? CodeFromRedirect(Uri uri) => Http.QueryValue(uri, "code");

    public bool IsLoggedIn => settings.Load().XboxRefreshToken is not null;

    /// <summary>Signs in with a code and stores the gamertag.</summary>
    public Task LoginWithCodeAsync(string code, CancellationToken ct) => CodeAsync(code.Trim(), ct);

    public void Logout() => settings.Update(s => s.XboxRefreshToken = s.XboxUserId = s.XboxGamertag = null);

    /// <summary>The Authorization header value and the xuid: by refresh, else by a new code from the browser session.</summary>
    public Task<(string Authorization, string Xuid)> GetSessionAsync(CancellationToken ct) => Http.RefreshOrCodeAsync(settings.Load().XboxRefreshToken,
        refresh => SessionAsync([new("refresh_token", refresh), new("grant_type", "refresh_token")], ct),
        webCode, code => CodeAsync(code, ct), "Xbox signed you out: sign in to Xbox again in Accounts.", ct);

    private Task<(string Authorization, string Xuid)> CodeAsync(string code, CancellationToken ct) =>
        SessionAsync([new("code", code), new("grant_type", "authorization_code")], ct);

    private async Task<(string Authorization, string Xuid)> SessionAsync(KeyValuePair<string, string>[] grant, CancellationToken ct)
    {
        JsonElement ms = await Http.PostFormAsync("https://login.live.com/oauth20_token.srf",
            [new("client_id", ClientId), .. grant, new("redirect_uri", Redirect), new("scope", Scope)], ct);
        JsonElement user = await Http.PostJsonAsync("https://user.auth.xboxlive.com/user/authenticate", new
        {
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT",
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = ms.Str("access_token") },
        }, ct);
        JsonElement xsts = await Http.PostJsonAsync("https://xsts.auth.xboxlive.com/xsts/authorize", new
        {
            RelyingParty = "http://xboxlive.com",
            TokenType = "JWT",
            Properties = new { UserTokens = new[] { user.Str("Token") }, SandboxId = "RETAIL" },
        }, ct);
        JsonElement claims = xsts.Prop("DisplayClaims").Items("xui").FirstOrDefault();
        string xuid = claims.Str("xid") ?? throw new LibrarySyncException("Xbox gave no user id.");
        settings.Update(s =>
        {
            s.XboxRefreshToken = ms.Str("refresh_token") ?? s.XboxRefreshToken;
            s.XboxUserId = xuid;
            s.XboxGamertag = claims.Str("gtg") ?? s.XboxGamertag;
        });
        return ($"XBL3.0 x={claims.Str("uhs")};{xsts.Str("Token")}", xuid);
    }
}
