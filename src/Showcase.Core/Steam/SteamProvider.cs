/*
 * Reads the Steam library through Steam's Web API, signing each request with the saved API key or,
 * when there is none, with the token the webToken delegate returns. IsConfigured and AuthAsync
 * both reload the settings on every use. FetchGamesAsync lists owned games, played free games
 * included, and builds each one with NewGame's art and store URLs. GetProfileAsync combines the
 * store page's details with achievements built from the player's unlocks, the game's schema and
 * the global unlock percentages. A failure while getting the achievements becomes a problem line
 * rather than failing the whole profile.
 */
using System.Text.Json;
using Showcase.Core.Models;
using Showcase.Core.Storage;
using Showcase.Core.Sync;
using Showcase.Core.Util;

namespace Showcase.Core.Steam;

/// <summary>
/// The Steam library through the Web API, with a Web API key or with the web sign-in's token.
/// </summary>
public sealed class SteamProvider(SettingsStore settings, Func<CancellationToken, Task<SteamWebToken?>> webToken) : ILibraryProvider
{
    private const string Api = "https://api.steampowered.com/";
    private const string Cdn = "https://cdn.akamai.steamstatic.com/steam/apps/";

    public string Platform => Platforms.Steam;

    /// <summary>
    /// A sync needs a SteamID plus either an API key or the web sign-in flag.
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            AppSettings s = settings.Load();
            return !string.IsNullOrEmpty(s.SteamId) && (!string.IsNullOrEmpty(s.SteamApiKey) || s.SteamWebSignIn);
        }
    }

    public async Task<IReadOnlyList<Game>> FetchGamesAsync(CancellationToken ct)
    {
        var (auth, steamId) = await AuthAsync(ct);
        JsonElement response = (await Http.GetJsonAsync(
            $"{Api}IPlayerService/GetOwnedGames/v1/?{auth}&steamid={steamId}&include_appinfo=1&include_played_free_games=1", ct)).Prop("response");
        // A private profile answers with an empty response rather than an error.
        if (response.Prop("games").ValueKind != JsonValueKind.Array)
            throw new LibrarySyncException("Steam keeps this profile's game details private: set them to public in Steam's privacy settings.");
        // The numeric app id becomes the game's ExternalId as text.
        return [.. response.Items("games").Select(g => NewGame(g.Num("appid")!.Value.ToString(), g.Str("name") ?? ""))];
    }

    /// <summary>A Steam game with its art and store page, as the sync and the cover search give it.</summary>
    public static Game NewGame(string appId, string title) => new()
    {
        Platform = Platforms.Steam,
        ExternalId = appId,
        Title = title,
        ImageUrl = Cdn + appId + "/header.jpg",
        PosterUrl = Cdn + appId + "/library_600x900.jpg",
        StoreUrl = "https://store.steampowered.com/app/" + appId,
    };

    public async Task<GameProfile> GetProfileAsync(Game game, CancellationToken ct)
    {
        string id = game.ExternalId;
        // The store answers keyed by the app id, so the same id selects this game's data; this
        // request carries no signature.
        JsonElement details = (await Http.GetJsonAsync($"https://store.steampowered.com/api/appdetails?appids={id}", ct)).Prop(id).Prop("data");
        List<string> problems = [];
        IReadOnlyList<GameAchievement> achievements = [];
        // Only a LibrarySyncException or an HttpRequestException is turned into a problem line;
        // any other exception propagates to the caller.
        try
        {
            achievements = await AchievementsAsync(id, ct);
        }
        catch (Exception e) when (e is LibrarySyncException or HttpRequestException)
        {
            // The details still show when the achievements can't be had.
            problems.Add("Achievements: " + e.Message);
        }
        // Missing screenshot paths and genre names become empty strings, and the developers are
        // joined with commas.
        return new GameProfile
        {
            Achievements = achievements,
            Screenshots = [.. details.Items("screenshots").Select(s => new Screenshot(s.Str("path_thumbnail") ?? "", s.Str("path_full") ?? ""))],
            Genres = [.. details.Items("genres").Select(g => g.Str("description") ?? "")],
            ReleaseDate = details.Prop("release_date").Str("date"),
            DeveloperText = string.Join(", ", details.Items("developers").Select(d => d.GetString())),
            Problems = problems,
        };
    }

    private async Task<IReadOnlyList<GameAchievement>> AchievementsAsync(string appId, CancellationToken ct)
    {
        var (auth, steamId) = await AuthAsync(ct);
        JsonElement stats = (await Http.GetJsonAsync($"{Api}ISteamUserStats/GetPlayerAchievements/v1/?{auth}&steamid={steamId}&appid={appId}", ct)).Prop("playerstats");
        // When success is false, Steam's own error text becomes the exception message, which
        // GetProfileAsync then shows as a problem.
        if (!stats.Flag("success")) throw new LibrarySyncException(stats.Str("error") ?? "Steam gave no achievements for this game.");
        // The player's unlocks are keyed by apiname, which matches the schema's name used below.
        Dictionary<string, JsonElement> mine = stats.Items("achievements").ToDictionary(a => a.Str("apiname") ?? "");
        JsonElement schema = await Http.GetJsonAsync($"{Api}ISteamUserStats/GetSchemaForGame/v2/?{auth}&appid={appId}", ct);
        // The global percentages request is sent unsigned; an entry without a percent maps to 0.
        Dictionary<string, double> percents = (await Http.GetJsonAsync($"{Api}ISteamUserStats/GetGlobalAchievementPercentagesForApp/v2/?gameid={appId}", ct))
            .Prop("achievementpercentages").Items("achievements").ToDictionary(a => a.Str("name") ?? "", a => a.Dbl("percent") ?? 0);
        return
        [
            .. schema.Prop("game").Prop("availableGameStats").Items("achievements").Select(a =>
            {
                string name = a.Str("name") ?? "";
                JsonElement me = mine.GetValueOrDefault(name);
                bool unlocked = me.Flag("achieved");
                // The display name falls back to the internal name. An unlock time is kept only
                // when the achievement is unlocked and the time is positive, so an unlocktime of 0
                // gives null. A name with no percentage gives null.
                return new GameAchievement(a.Str("displayName") ?? name, a.Str("description"), a.Str("icon"), a.Str("icongray"),
                    unlocked, unlocked && me.Num("unlocktime") is long t && t > 0 ? DateTimeOffset.FromUnixTimeSeconds(t) : null,
                    percents.TryGetValue(name, out double p) ? p : null, a.Flag("hidden"));
            }),
        ];
    }

    // The query part that signs a request (the key, or the web sign-in's token) and the SteamID.
    private async Task<(string Auth, string SteamId)> AuthAsync(CancellationToken ct)
    {
        // Settings are read on every call, so a key or SteamID saved later takes effect on the
        // next request.
        AppSettings s = settings.Load();
        if (string.IsNullOrEmpty(s.SteamId)) throw new LibrarySyncException("No SteamID is set: add it in Accounts.");
        // When both an API key and a web sign-in exist, the key wins.
        if (!string.IsNullOrEmpty(s.SteamApiKey)) return ("key=" + Uri.EscapeDataString(s.SteamApiKey), s.SteamId);
        // A null token from the delegate means the web session is gone.
        SteamWebToken token = await webToken(ct)
            ?? throw new LibrarySyncException("Steam signed you out: sign in to Steam again in Accounts.");
        return ("access_token=" + Uri.EscapeDataString(token.Token), s.SteamId);
    }
}
