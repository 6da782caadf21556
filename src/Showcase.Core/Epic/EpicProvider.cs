using System.Text.Json;
using Showcase.Core.Models;
using Showcase.Core.Sync;
using Showcase.Core.Util;

namespace Showcase.Core.Epic;

/// <summary>The Epic Games library: the owned items, then each one's catalog entry for title and art.</summary>
public sealed class EpicProvider(EpicAuth auth) : ILibraryProvider
{
    public string Platform => Platforms.Epic;

    public bool IsConfigured => auth.IsLoggedIn;

    public async Task<IReadOnlyList<Game>> FetchGamesAsync(CancellationToken ct)
    {
        // One access token is used for the whole sync, including every catalog lookup.
        string bearer = "Bearer " + await auth.GetAccessTokenAsync(ct);
        List<JsonElement> records = [];
        string? cursor = null;
        // Pages are followed until one comes back without nextCursor. The cursor is escaped
        // because it goes into the query string.
        do
        {
            JsonElement page = await Http.GetJsonAsync("https://library-service.live.use1a.on.epicgames.com/library/api/public/items?includeMetadata=true"
                + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), ct, bearer);
            records.AddRange(page.Items("records"));
            cursor = page.Prop("responseMetadata").Str("nextCursor");
        } while (cursor is not null);

        List<Game> games = [];
        // Records with no appName are dropped, and only the first record for each appName is kept,
        // since appName becomes the game's ExternalId.
        foreach (JsonElement r in records.Where(r => r.Str("appName") is not null).DistinctBy(r => r.Str("appName")))
        {
            // A missing namespace or catalog id becomes an empty string; the title then falls back
            // to appName.
            string ns = r.Str("namespace") ?? "", id = r.Str("catalogItemId") ?? "";
            // One catalog request per game, made one after another. The answer is keyed by the
            // catalog item id.
            JsonElement item = (await Http.GetJsonAsync($"https://catalog-public-service-prod06.ol.epicgames.com/catalog/api/shared/namespace/{Uri.EscapeDataString(ns)}/bulk/items?id={Uri.EscapeDataString(id)}&country=US&locale=en", ct, bearer)).Prop(id);
            string? Image(string type) => item.Items("keyImages").Where(k => k.Str("type") == type).Select(k => k.Str("url")).FirstOrDefault();
            games.Add(new Game
            {
                Platform = Platforms.Epic,
                ExternalId = r.Str("appName")!,
                Title = item.Str("title") ?? r.Str("appName")!,
                ImageUrl = Image("DieselGameBox"),
                PosterUrl = Image("DieselGameBoxTall"),
            });
        }
        return games;
    }

    /// <summary>
    /// Epic copies get an empty profile.
    /// </summary>
    public Task<GameProfile> GetProfileAsync(Game game, CancellationToken ct) => Task.FromResult(new GameProfile());
}
