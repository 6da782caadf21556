/*
 * Lists the signed-in PlayStation account's PS4 and PS5 titles page by page and drops repeated
 * title ids. It then asks the trophy-title lookup about the games in groups and sums each game's
 * earned and defined trophies over all grades. A game's profile resolves the title's first trophy
 * set to its communication id and service name, fetches that set's defined trophies and the user's
 * own trophy list, and joins the two by trophy id. Each request carries the bearer token fetched
 * from PsnAuth at the start of the call.
 */
using System.Text.Json;
using Showcase.Core.Models;
using Showcase.Core.Sync;
using Showcase.Core.Util;

namespace Showcase.Core.Psn;

/// <summary>The PlayStation library: the played games with their trophy counts, and a title's trophies.</summary>
public sealed class PsnProvider(PsnAuth auth) : ILibraryProvider
{
    private const string Api = "https://m.np.playstation.com/api/";
    /// <summary>
    /// The grade fields that Count adds up; for example {bronze 10, silver 3, gold 1, platinum 0}
    /// counts as 14.
    /// </summary>
    private static readonly string[] Grades = ["bronze", "silver", "gold", "platinum"];

    public string Platform => Platforms.Psn;

    public bool IsConfigured => auth.IsLoggedIn;

    public async Task<IReadOnlyList<Game>> FetchGamesAsync(CancellationToken ct)
    {
        string bearer = "Bearer " + await auth.GetAccessTokenAsync(ct);
        List<Game> games = [];
        // Starts at offset 0 and stops once a page carries no nextOffset; with a page limit of 200
        // and 450 titles, the offsets run 0, 200, 400.
        for (long? offset = 0; offset is not null;)
        {
            JsonElement page = await Http.GetJsonAsync($"{Api}gamelist/v2/users/me/titles?categories=ps4_game,ps5_native_game&limit=200&offset={offset}", ct, bearer);
            // A title without a titleId is skipped, because ExternalId is the game's key.
            games.AddRange(page.Items("titles").Where(t => t.Str("titleId") is not null).Select(t => new Game
            {
                Platform = Platforms.Psn,
                ExternalId = t.Str("titleId")!,
                Title = t.Str("name") ?? "",
                ImageUrl = t.Str("imageUrl"),
            }));
            offset = page.Num("nextOffset");
        }
        // DistinctBy keeps the first game with each id, so one title listed twice still yields one
        // game.
        games = [.. games.DistinctBy(g => g.ExternalId)];
        // The trophy lookup takes up to five title ids at a time.
        foreach (Game[] chunk in games.Chunk(5))
        {
            JsonElement sets = await TrophyTitlesAsync(chunk.Select(g => g.ExternalId), bearer, ct);
            foreach (JsonElement title in sets.Items("titles"))
            {
                // Each answered title is matched back to its game in the chunk through npTitleId.
                Game? game = chunk.FirstOrDefault(g => g.ExternalId == title.Str("npTitleId"));
                List<JsonElement> trophySets = [.. title.Items("trophyTitles")];
                // A game with no answer or no trophy set keeps its achievement counts unset.
                if (game is null || trophySets.Count == 0) continue;
                // A title with several trophy sets sums all of them, for both the earned and the
                // defined counts.
                game.AchievementsUnlocked = trophySets.Sum(s => Count(s.Prop("earnedTrophies")));
                game.AchievementsTotal = trophySets.Sum(s => Count(s.Prop("definedTrophies")));
            }
        }
        return games;
    }

    public async Task<GameProfile> GetProfileAsync(Game game, CancellationToken ct)
    {
        string bearer = "Bearer " + await auth.GetAccessTokenAsync(ct);
        // Only the first trophy set of the title is used for the profile.
        JsonElement set = (await TrophyTitlesAsync([game.ExternalId], bearer, ct)).Items("titles")
            .SelectMany(t => t.Items("trophyTitles")).FirstOrDefault();
        // When no set yields a communication id, the profile is empty.
        if (set.Str("npCommunicationId") is not { } id) return new GameProfile();
        // Falls back to the "trophy" service when the set names none.
        string service = Uri.EscapeDataString(set.Str("npServiceName") ?? "trophy");
        JsonElement defined = await Http.GetJsonAsync($"{Api}trophy/v1/npCommunicationIds/{id}/trophyGroups/all/trophies?npServiceName={service}", ct, bearer);
        // The user's own trophies are keyed by trophy id, and an entry without an id uses -1.
        Dictionary<long, JsonElement> mine = (await Http.GetJsonAsync($"{Api}trophy/v1/users/me/npCommunicationIds/{id}/trophyGroups/all/trophies?npServiceName={service}", ct, bearer))
            .Items("trophies").ToDictionary(t => t.Num("trophyId") ?? -1);
        return new GameProfile
        {
            Achievements =
            [
                .. defined.Items("trophies").Select(t =>
                {
                    // Looks up the user's entry for the same trophy id as the defined trophy.
                    JsonElement me = mine.GetValueOrDefault(t.Num("trophyId") ?? -1);
                    bool earned = me.Flag("earned");
                    // A date is parsed only for an earned trophy, and text that fails to parse
                    // leaves the date null.
                    return new GameAchievement(t.Str("trophyName") ?? "", t.Str("trophyDetail"), t.Str("trophyIconUrl"), null, earned,
                        earned && DateTimeOffset.TryParse(me.Str("earnedDateTime"), out var at) ? at : null,
                        me.Dbl("trophyEarnedRate"), t.Flag("trophyHidden"), t.Str("trophyType"));
                }),
            ],
        };
    }

    /// <summary>
    /// Each id is escaped on its own before the ids are joined, so the separating commas stay
    /// unescaped.
    /// </summary>
    private static Task<JsonElement> TrophyTitlesAsync(IEnumerable<string> titleIds, string bearer, CancellationToken ct) =>
        Http.GetJsonAsync($"{Api}trophy/v1/users/me/titles/trophyTitles?npTitleIds={string.Join(",", titleIds.Select(Uri.EscapeDataString))}", ct, bearer);

    /// <summary>
    /// A grade missing from the element counts as zero.
    /// </summary>
    private static int Count(JsonElement grades) => Grades.Sum(g => (int)(grades.Num(g) ?? 0));
}
