using System.Text.Json;
using Showcase.Core.Models;
using Showcase.Core.Storage;
using Showcase.Core.Sync;
using Showcase.Core.Util;

namespace Showcase.Core.Nintendo;

/// <summary>
/// The Nintendo eShop purchase history, read page by page through the embedded browser's session.
/// A page is the JSON list of the records it holds that carry a transactionId.
/// </summary>
public sealed class NintendoProvider(SettingsStore settings, Func<int, CancellationToken, Task<string?>> historyPage) : ILibraryProvider
{
    public string Platform => Platforms.Nintendo;

    public bool IsConfigured => settings.Load().NintendoWebSignIn;

    public async Task<IReadOnlyList<Game>> FetchGamesAsync(CancellationToken ct)
    {
        HashSet<string> seen = [];
        List<NintendoPurchase> purchases = [];
        // Pages go on until one adds no new transaction: past the end the site repeats or empties.
        for (int page = 1; ; page++)
        {
            string? json = await historyPage(page, ct);
            if (json is null && page == 1)
                throw new LibrarySyncException("Nintendo signed you out: sign in to Nintendo again in Accounts.");
            int before = seen.Count;
            foreach (JsonElement record in json is null ? [] : JsonDocument.Parse(json).RootElement.EnumerateArray())
            {
                if (record.Str("transactionId") is { } id && seen.Add(id) && record.Str("title") is { } title)
                    purchases.Add(new NintendoPurchase(title, record.Str("platform") ?? ""));
            }
            if (seen.Count == before) break;
        }
        return
        [
            .. purchases.DistinctBy(p => (p.Title, p.Platform)).Select(p => new Game
            {
                Platform = Platforms.Nintendo,
                ExternalId = p.Platform + "/" + p.Title,
                Title = p.Title,
            }),
        ];
    }

    public Task<GameProfile> GetProfileAsync(Game game, CancellationToken ct) => Task.FromResult(new GameProfile());
}
