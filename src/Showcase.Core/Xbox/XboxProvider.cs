/*
 * Turns Xbox Live web answers into the app's game list and a game's achievements. Each call first
 * gets an Authorization value and xuid from XboxAuth, which may refresh or sign in again, then
 * GETs through the shared Http client with contract version 2 and maps the JSON with the Http
 * helpers. Only titles of type Game that have a titleId become games.
 */
using System.Text.Json;
using Showcase.Core.Models;
using Showcase.Core.Sync;
using Showcase.Core.Util;

namespace Showcase.Core.Xbox;

/// <summary>The Xbox library: the title history's games with achievement counts, and a title's achievements.</summary>
public sealed class XboxProvider(XboxAuth auth) : ILibraryProvider
{
    public string Platform => Platforms.Xbox;

    public bool IsConfigured => auth.IsLoggedIn;

    public async Task<IReadOnlyList<Game>> FetchGamesAsync(CancellationToken ct)
    {
        var (authorization, xuid) = await auth.GetSessionAsync(ct);
        // The mapping below reads the achievement, image and detail parts of each title; a part
        // that is missing from the answer gives null fields, not an error.
        JsonElement history = await GetAsync($"https://titlehub.xboxlive.com/users/xuid({xuid})/titles/titlehistory/decoration/achievement,image,detail", authorization, ct);
        return
        [
            .. history.Items("titles").Where(t => t.Str("type") == "Game" && t.Str("titleId") is not null).Select(t =>
            {
                JsonElement achievement = t.Prop("achievement");
                return new Game
                {
                    Platform = Platforms.Xbox,
                    ExternalId = t.Str("titleId")!,
                    Title = t.Str("name") ?? "",
                    ImageUrl = t.Str("displayImage"),
                    ClientId = t.Prop("detail").Str("productId"),
                    AchievementsUnlocked = (int?)achievement.Num("currentAchievements"),
                    AchievementsTotal = (int?)achievement.Num("totalAchievements"),
                };
            }),
        ];
    }

    public async Task<GameProfile> GetProfileAsync(Game game, CancellationToken ct)
    {
        var (authorization, xuid) = await auth.GetSessionAsync(ct);
        // maxItems=1000 asks for up to 1000 achievements in one answer, and no further page is
        // requested.
        JsonElement list = await GetAsync($"https://achievements.xboxlive.com/users/xuid({xuid})/achievements?titleId={Uri.EscapeDataString(game.ExternalId)}&maxItems=1000", authorization, ct);
        return new GameProfile
        {
            Achievements =
            [
                .. list.Items("achievements").Select(a =>
                {
                    bool unlocked = a.Str("progressState") == "Achieved";
                    // A locked achievement shows its lockedDescription, and an unlock time is kept
                    // only for an unlocked one whose timeUnlocked parses, so any time given for a
                    // locked one is dropped.
                    return new GameAchievement(a.Str("name") ?? "", unlocked ? a.Str("description") : a.Str("lockedDescription"),
                        a.Items("mediaAssets").Select(m => m.Str("url")).FirstOrDefault(), null, unlocked,
                        unlocked && DateTimeOffset.TryParse(a.Prop("progression").Str("timeUnlocked"), out var at) ? at : null,
                        a.Prop("rarity").Dbl("currentPercentage"), a.Flag("isSecret"));
                }),
            ],
        };
    }

    /// <summary>
    /// Authorization goes in as an extra header, added without validation, instead of through
    /// SendJsonAsync's authorization argument, which would parse it.
    /// </summary>
    private static Task<JsonElement> GetAsync(string url, string authorization, CancellationToken ct) =>
        Http.SendJsonAsync(new HttpRequestMessage(HttpMethod.Get, url), ct, null, ("Authorization", authorization), ("x-xbl-contract-version", "2"));
}
