using System.Text.Json;
using Showcase.Core.Models;
using Showcase.Core.Steam;
using Showcase.Core.Util;

namespace Showcase.Core.Physical;

/// <summary>A box art found for a physical copy, with the store it came from.</summary>
public sealed record CoverCandidate(string Title, string? PosterUrl, string? ImageUrl, string? StoreUrl, string? ClientId, string Source);

/// <summary>Physical copies entered by hand: the consoles offered, new copies, and their covers.</summary>
public static class PhysicalProvider
{
    /// <summary>The consoles the app knows (see Platforms.ForConsole and Game.PhysicalLabel).</summary>
    public static IReadOnlyList<string> Consoles { get; } =
    [
        "Nintendo Switch 2", "Nintendo Switch", "Nintendo 3DS", "Nintendo DS", "Wii U", "Wii", "GameCube", "Nintendo 64",
        "SNES", "NES", "Game Boy Advance", "Game Boy", "PlayStation 5", "PlayStation 4", "PlayStation 3", "PlayStation 2",
        "PlayStation", "PS Vita", "PSP", "Xbox Series X|S", "Xbox One", "Xbox 360", "Xbox", "Mega Drive / Genesis", "PC", "Other",
    ];

    /// <summary>A new physical copy with its own id, first seen now.</summary>
    public static Game NewGame(string title, string console) => new()
    {
        Platform = Platforms.Physical,
        ExternalId = Guid.NewGuid().ToString("N"),
        Title = title.Trim(),
        Console = console,
        FirstSeen = DateTimeOffset.UtcNow,
    };

    /// <summary>Gives the copy the cover's art, store page and id; null clears them (a title card).</summary>
    public static void ApplyCover(Game game, CoverCandidate? cover)
    {
        game.PosterUrl = cover?.PosterUrl;
        game.ImageUrl = cover?.ImageUrl;
        game.StoreUrl = cover?.StoreUrl;
        game.ClientId = cover?.ClientId;
    }

    /// <summary>
    /// Box art for a title from public store catalogues that need no sign-in (Steam, then GOG). The
    /// stores sell PC editions, whose art serves any console, so the console does not narrow it.
    /// Network failures and timeouts surface as exceptions that Http.IsTransient recognises.
    /// </summary>
    public static async Task<IReadOnlyList<CoverCandidate>> FindCoversAsync(string title, string console, CancellationToken ct)
    {
        string term = Uri.EscapeDataString(title.Trim());
        JsonElement steam = await Http.GetJsonAsync($"https://store.steampowered.com/api/storesearch/?term={term}&l=english&cc=US", ct);
        JsonElement gog = await Http.GetJsonAsync($"https://catalog.gog.com/v1/catalog?query=like:{term}&limit=20", ct);
        return
        [
            .. steam.Items("items").Where(i => i.Num("id") is not null).Select(i =>
            {
                Game g = SteamProvider.NewGame(i.Num("id")!.Value.ToString(), i.Str("name") ?? "");
                return new CoverCandidate(g.Title, g.PosterUrl, g.ImageUrl, g.StoreUrl, g.ExternalId, "Steam");
            }),
            .. gog.Items("products").Select(p => new CoverCandidate(p.Str("title") ?? "", p.Str("coverVertical"),
                p.Str("coverHorizontal"), p.Str("storeLink"), p.Str("id") ?? p.Num("id")?.ToString(), "GOG")),
        ];
    }
}
