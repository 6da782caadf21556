using System.Text.Json;
using Showcase.Core.Models;
using Showcase.Core.Sync;
using Showcase.Core.Util;

namespace Showcase.Core.Gog;

/// <summary>The GOG library: every page of owned products, and a product's screenshots.</summary>
public sealed class GogProvider(GogAuth auth) : ILibraryProvider
{
    public string Platform => Platforms.Gog;

    public bool IsConfigured => auth.IsLoggedIn;

    public async Task<IReadOnlyList<Game>> FetchGamesAsync(CancellationToken ct)
    {
        string bearer = "Bearer " + await auth.GetAccessTokenAsync(ct);
        List<Game> games = [];
        // pages starts at 1 and is replaced by each answer's totalPages. For example, totalPages 3
        // fetches pages 1, 2 and 3; a missing totalPages stops after page 1.
        for (int page = 1, pages = 1; page <= pages; page++)
        {
            JsonElement answer = await Http.GetJsonAsync($"https://embed.gog.com/account/getFilteredProducts?mediaType=1&page={page}", ct, bearer);
            pages = (int)(answer.Num("totalPages") ?? 1);
            games.AddRange(answer.Items("products").Select(p =>
            {
                JsonElement os = p.Prop("worksOn");
                return new Game
                {
                    Platform = Platforms.Gog,
                    ExternalId = p.Num("id")!.Value.ToString(),
                    Title = p.Str("title") ?? "",
                    ImageUrl = p.Str("image") is { } image ? "https:" + image + ".jpg" : null,
                    StoreUrl = p.Str("url") is { } url ? "https://www.gog.com" + url : null,
                    OperatingSystems = Game.JoinOperatingSystems(os.Flag("Windows"), os.Flag("Mac"), os.Flag("Linux")),
                };
            }));
        }
        return games;
    }

    public async Task<GameProfile> GetProfileAsync(Game game, CancellationToken ct)
    {
        // No bearer token: this product lookup is made without signing in.
        JsonElement product = await Http.GetJsonAsync($"https://api.gog.com/products/{game.ExternalId}?expand=screenshots", ct);
        return new GameProfile
        {
            ReleaseDate = product.Str("release_date"),
            Screenshots =
            [
                .. product.Items("screenshots").Select(s => s.Str("formatter_template_url")).OfType<string>()
                    .Select(t => new Screenshot(t.Replace("{formatter}", "ggvgm"), t.Replace("{formatter}", "ggvgl_2x"))),
            ],
        };
    }
}
