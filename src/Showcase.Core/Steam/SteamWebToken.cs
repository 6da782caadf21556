using System.Text;
using System.Text.Json;
using Showcase.Core.Util;

namespace Showcase.Core.Steam;

/// <summary>
/// A Steam web API token of a signed-in browser session: a JWT whose payload names the SteamID
/// (<c>sub</c>) and the expiry (<c>exp</c>, unix seconds).
/// </summary>
public sealed record SteamWebToken(string Token, string SteamId, DateTimeOffset ExpiresAt)
{
    /// <summary>True when the token expires within <paramref name="margin"/>.</summary>
    public bool IsExpired(TimeSpan margin) => DateTimeOffset.UtcNow + margin >= ExpiresAt;

    /// <summary>The token in <paramref name="text"/>, or null for anything that isn't one.</summary>
    public static SteamWebToken? Parse(string? text)
    {
        string[] parts = text?.Trim().Split('.') ?? [];
        if (parts.Length != 3) return null;
        try
        {
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload += new string('=', (4 - payload.Length % 4) % 4);
            JsonElement claims = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))).RootElement;
            return claims.Str("sub") is { } steamId && claims.Num("exp") is { } exp
                ? new SteamWebToken(text!.Trim(), steamId, DateTimeOffset.FromUnixTimeSeconds(exp))
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The token of the points-summary config page (<c>data.webapi_token</c>), or null.</summary>
    public static SteamWebToken? FromConfigResponse(string pageText) =>
        Parse(Http.ParseJson(pageText).Prop("data").Str("webapi_token"));
}
