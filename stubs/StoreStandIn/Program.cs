// A stand-in for the stores' web APIs, for running and testing Showcase on a machine that cannot
// reach them. It answers, under /{store host}/..., exactly the endpoints the core calls (the core
// sends its requests here when SHOWCASE_STORE_HOST points at it). Accounts, games and achievements
// come from accounts.json; sign-ins accept only the codes, keys and NPSSO values listed there, and
// every other answer is computed from that data for the signed-in account and the request.
// Start: dotnet run --project stubs/StoreStandIn -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

StandIn.Build(args).Run();

/// <summary>Builds the stand-in's web application.</summary>
public static class StandIn
{
    /// <summary>
    /// Issued tokens never expire here, although the token answers report expires_in 3600; a real
    /// access token stops working after that time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, JsonNode> Tokens = new();

    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        // The stores' names as they write them (e.g. Xbox's "Token"), not camel-cased.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        WebApplication app = builder.Build();
        JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!;
        int pageSize = (int)data["pageSize"]!;
        MapSteam(app, data["steam"]!);
        MapGog(app, data["gog"]!, pageSize);
        MapEpic(app, data["epic"]!, pageSize);
        MapPsn(app, data["psn"]!, pageSize);
        MapXbox(app, data["xbox"]!);
        return app;
    }

    // ---- shared: accounts, issued tokens, paging --------------------------------------------

    private static IEnumerable<JsonNode> All(JsonNode? array) => array?.AsArray().Select(n => n!) ?? [];

    private static JsonNode? Find(JsonNode? array, string field, string? value) =>
        value is null ? null : All(array).FirstOrDefault(n => n[field]?.ToString() == value);

    /// <summary>A new token that stands for the account until it is used up (refresh) or forgotten.</summary>
    private static string Issue(string kind, JsonNode account)
    {
        string token = kind + "-" + Guid.NewGuid().ToString("N");
        Tokens[token] = account;
        return token;
    }

    private static JsonNode? Redeem(string? token, string kind, bool once = false) =>
        token is null || !token.StartsWith(kind + "-") ? null
        : once ? (Tokens.TryRemove(token, out JsonNode? a) ? a : null)
        : Tokens.GetValueOrDefault(token);

    private static JsonNode? Bearer(HttpRequest request, string kind) =>
        Redeem(request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? h[7..] : null, kind);

    private static string Form(HttpRequest request, string name) =>
        request.HasFormContentType ? request.Form[name].ToString() : "";

    /// <summary>An authorization-code or refresh grant: the account it names, or null when it is refused.</summary>
    private static JsonNode? Grant(HttpRequest request, JsonNode store, Func<string, string> field) => field("grant_type") switch
    {
        "authorization_code" => Find(store["accounts"], "code", field("code")),
        "refresh_token" => Redeem(field("refresh_token"), "refresh", once: true),
        _ => null,
    };

    private static IResult Page<T>(List<T> items, int start, int size, Func<List<T>, int?, object> shape) =>
        Results.Json(shape([.. items.Skip(start).Take(size)], start + size < items.Count ? start + size : null));

    // ---- Steam ------------------------------------------------------------------------------

    private static void MapSteam(WebApplication app, JsonNode steam)
    {
        const string api = "/api.steampowered.com/";
        JsonNode? App(string? id) => Find(steam["apps"], "appid", id);
        // A key or a web token of any listed account may read any profile, as the real API does.
        bool Signed(HttpRequest r) => Find(steam["accounts"], "key", r.Query["key"]) is not null
                                      || Find(steam["accounts"], "token", r.Query["access_token"]) is not null;
        JsonNode? Player(HttpRequest r) => Find(steam["accounts"], "steamId", r.Query["steamid"]);

        app.MapGet(api + "IPlayerService/GetOwnedGames/v1", (HttpRequest r) =>
        {
            if (!Signed(r)) return Results.StatusCode(403);
            JsonNode? player = Player(r);
            if (player is null || player["private"] is not null) return Results.Json(new { response = new { } });
            var games = All(player["games"]).Select(id => App(id.ToString())).OfType<JsonNode>()
                .Select(a => new { appid = (int)a["appid"]!, name = a["name"]!.ToString() }).ToList();
            return Results.Json(new { response = new { game_count = games.Count, games } });
        });
        app.MapGet(api + "ISteamUserStats/GetPlayerAchievements/v1", (HttpRequest r) =>
        {
            if (!Signed(r)) return Results.StatusCode(403);
            JsonNode? player = Player(r), game = App(r.Query["appid"]);
            if (player is null || player["private"] is not null)
                return Results.Json(new { playerstats = new { success = false, error = "Profile is not public" } });
            if (game is null || All(game["achievements"]).Count() == 0)
                return Results.Json(new { playerstats = new { success = false, error = "Requested app has no stats" } });
            JsonNode? unlocked = player["unlocked"]?[r.Query["appid"].ToString()];
            return Results.Json(new
            {
                playerstats = new
                {
                    success = true,
                    achievements = All(game["achievements"]).Select(a => a["name"]!.ToString()).Select(name => new
                    {
                        apiname = name,
                        achieved = unlocked?[name] is null ? 0 : 1,
                        unlocktime = (long?)unlocked?[name] ?? 0,
                    }),
                },
            });
        });
        app.MapGet(api + "ISteamUserStats/GetSchemaForGame/v2", (HttpRequest r) =>
        {
            if (!Signed(r)) return Results.StatusCode(403);
            JsonNode? game = App(r.Query["appid"]);
            return Results.Json(new
            {
                game = new
                {
                    availableGameStats = new
                    {
                        achievements = All(game?["achievements"]).Select(a => new
                        {
                            name = a["name"]!.ToString(),
                            displayName = a["displayName"]!.ToString(),
                            description = a["description"]!.ToString(),
                            hidden = (int)a["hidden"]!,
                            icon = $"https://cdn.example/steam/{a["name"]}.jpg",
                            icongray = $"https://cdn.example/steam/{a["name"]}_gray.jpg",
                        }),
                    },
                },
            });
        });
        app.MapGet(api + "ISteamUserStats/GetGlobalAchievementPercentagesForApp/v2", (string gameid) => Results.Json(new
        {
            achievementpercentages = new
            {
                achievements = All(App(gameid)?["achievements"]).Select(a => new { name = a["name"]!.ToString(), percent = (double)a["percent"]! }),
            },
        }));
        app.MapGet("/store.steampowered.com/api/appdetails", (string appids) =>
        {
            JsonNode? game = App(appids);
            if (game is null) return Results.Json(new Dictionary<string, object> { [appids] = new { success = false } });
            return Results.Json(new Dictionary<string, object>
            {
                [appids] = new
                {
                    success = true,
                    data = new
                    {
                        screenshots = Enumerable.Range(1, (int)game["screenshots"]!).Select(i => new
                        {
                            path_thumbnail = $"https://cdn.example/steam/{appids}/ss_{i}.600x338.jpg",
                            path_full = $"https://cdn.example/steam/{appids}/ss_{i}.1920x1080.jpg",
                        }),
                        genres = All(game["genres"]).Select(g => new { description = g.ToString() }),
                        release_date = new { date = game["release_date"]!.ToString() },
                        developers = All(game["developers"]).Select(d => d.ToString()),
                    },
                },
            });
        });
        app.MapGet("/store.steampowered.com/api/storesearch", (string term) => Results.Json(new
        {
            items = All(steam["apps"]).Where(a => a["name"]!.ToString().Contains(term, StringComparison.OrdinalIgnoreCase))
                .Select(a => new { id = (int)a["appid"]!, name = a["name"]!.ToString(), tiny_image = $"https://cdn.example/steam/{a["appid"]}/capsule.jpg" }),
        }));
    }

    // ---- GOG --------------------------------------------------------------------------------

    private static void MapGog(WebApplication app, JsonNode gog, int pageSize)
    {
        JsonNode? Product(string? id) => Find(gog["products"], "id", id);

        app.MapGet("/auth.gog.com/token", (HttpRequest r) =>
        {
            // Any listed code is accepted as often as it is sent, and no client id, secret or
            // redirect URI is checked; a real OAuth server takes a code only once and checks the
            // client.
            JsonNode? account = Grant(r, gog, n => r.Query[n].ToString());
            if (account is null) return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            return Results.Json(new
            {
                access_token = Issue("gog", account),
                expires_in = 3600,
                refresh_token = Issue("refresh", account),
                user_id = account["userId"]!.ToString(),
            });
        });
        app.MapGet("/embed.gog.com/userData.json", (HttpRequest r) => Bearer(r, "gog") is { } a
            ? Results.Json(new { username = a["username"]!.ToString(), userId = a["userId"]!.ToString() })
            : Results.StatusCode(401));
        app.MapGet("/embed.gog.com/account/getFilteredProducts", (HttpRequest r, int page) =>
        {
            if (Bearer(r, "gog") is not { } account) return Results.StatusCode(401);
            var products = All(account["products"]).Select(id => Product(id.ToString())).OfType<JsonNode>().ToList();
            return Results.Json(new
            {
                page,
                totalPages = Math.Max(1, (products.Count + pageSize - 1) / pageSize),
                products = products.Skip((page - 1) * pageSize).Take(pageSize).Select(p => new
                {
                    id = (long)p["id"]!,
                    title = p["title"]!.ToString(),
                    image = $"//images.example/gog/{p["slug"]}",
                    url = $"/game/{p["slug"]}",
                    worksOn = new { Windows = (bool)p["windows"]!, Mac = (bool)p["mac"]!, Linux = (bool)p["linux"]! },
                }),
            });
        });
        app.MapGet("/api.gog.com/products/{id}", (string id) => Product(id) is { } p
            ? Results.Json(new
            {
                release_date = p["release_date"]!.ToString(),
                screenshots = Enumerable.Range(1, (int)p["screenshots"]!)
                    .Select(i => new { formatter_template_url = $"https://images.example/gog/{p["slug"]}_ss{i}_{{formatter}}.jpg" }),
            })
            : Results.NotFound());
        app.MapGet("/catalog.gog.com/v1/catalog", (string query) =>
        {
            string term = query.StartsWith("like:") ? query[5..] : query;
            return Results.Json(new
            {
                products = All(gog["products"]).Where(p => p["title"]!.ToString().Contains(term, StringComparison.OrdinalIgnoreCase))
                    .Select(p => new
                    {
                        id = p["id"]!.ToString(),
                        title = p["title"]!.ToString(),
                        coverVertical = $"https://images.example/gog/{p["slug"]}_vertical.jpg",
                        coverHorizontal = $"https://images.example/gog/{p["slug"]}_horizontal.jpg",
                        storeLink = $"https://www.gog.com/en/game/{p["slug"]}",
                    }),
            });
        });
    }

    // ---- Epic -------------------------------------------------------------------------------

    private static void MapEpic(WebApplication app, JsonNode epic, int pageSize)
    {
        app.MapPost("/account-public-service-prod.ol.epicgames.com/account/api/oauth/token", (HttpRequest r) =>
        {
            // Only the presence of a Basic header is checked, not the client credentials in it,
            // and a listed code may be reused; a real OAuth server rejects unknown clients and
            // spent codes.
            JsonNode? account = r.Headers.Authorization.ToString().StartsWith("Basic ") ? Grant(r, epic, n => Form(r, n)) : null;
            if (account is null) return Results.Json(new { errorCode = "errors.com.epicgames.account.oauth.authorization_code_not_found" }, statusCode: 400);
            return Results.Json(new
            {
                access_token = Issue("epic", account),
                refresh_token = Issue("refresh", account),
                account_id = account["accountId"]!.ToString(),
                displayName = account["displayName"]!.ToString(),
            });
        });
        app.MapGet("/library-service.live.use1a.on.epicgames.com/library/api/public/items", (HttpRequest r, string? cursor) =>
        {
            if (Bearer(r, "epic") is not { } account) return Results.StatusCode(401);
            var records = All(account["items"]).Select(id => Find(epic["items"], "catalogItemId", id.ToString())).OfType<JsonNode>()
                .Select(i => new { @namespace = i["namespace"]!.ToString(), catalogItemId = i["catalogItemId"]!.ToString(), appName = i["appName"]!.ToString() })
                .ToList();
            return Page(records, int.TryParse(cursor, out int start) ? start : 0, pageSize,
                (page, next) => new { records = page, responseMetadata = new { nextCursor = next?.ToString() } });
        });
        app.MapGet("/catalog-public-service-prod06.ol.epicgames.com/catalog/api/shared/namespace/{ns}/bulk/items", (HttpRequest r, string ns, string id) =>
        {
            if (Bearer(r, "epic") is null) return Results.StatusCode(401);
            JsonNode? item = Find(epic["items"], "catalogItemId", id);
            if (item is null || item["namespace"]!.ToString() != ns) return Results.Json(new { });
            return Results.Json(new Dictionary<string, object>
            {
                [id] = new
                {
                    title = item["title"]!.ToString(),
                    keyImages = new[]
                    {
                        new { type = "DieselGameBox", url = $"https://cdn.example/epic/{id}/wide.jpg" },
                        new { type = "DieselGameBoxTall", url = $"https://cdn.example/epic/{id}/tall.jpg" },
                    },
                },
            });
        });
    }

    // ---- PlayStation ------------------------------------------------------------------------

    private static void MapPsn(WebApplication app, JsonNode psn, int pageSize)
    {
        const string api = "/m.np.playstation.com/api/";
        JsonNode? Title(string? id) => Find(psn["titles"], "titleId", id);
        JsonNode? Set(string id) => Find(psn["titles"], "npCommunicationId", id);

        // Only the npsso cookie is read: client_id, redirect_uri and the other query values are
        // ignored, and the redirect always goes to the app scheme, whereas a real OAuth authorize
        // step checks the client and its redirect URI.
        app.MapGet("/ca.account.sony.com/api/authz/v3/oauth/authorize", (HttpRequest r) =>
        {
            string npsso = r.Cookies["npsso"] ?? "";
            JsonNode? account = Find(psn["accounts"], "npsso", npsso);
            return Results.Redirect("com.scee.psxandroid.scecompcall://redirect/?" +
                (account is null ? "error=login_required" : "code=" + Uri.EscapeDataString(account["code"]!.ToString())));
        });
        app.MapPost("/ca.account.sony.com/api/authz/v3/oauth/token", (HttpRequest r) =>
        {
            // As for Epic, only the presence of a Basic header is checked, and the fixed code of
            // an account works any number of times.
            JsonNode? account = r.Headers.Authorization.ToString().StartsWith("Basic ") ? Grant(r, psn, n => Form(r, n)) : null;
            if (account is null) return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            return Results.Json(new { access_token = Issue("psn", account), refresh_token = Issue("refresh", account), expires_in = 3600 });
        });
        app.MapGet("/us-prof.np.community.playstation.net/userProfile/v1/users/me/profile2", (HttpRequest r) => Bearer(r, "psn") is { } a
            ? Results.Json(new { profile = new { onlineId = a["onlineId"]!.ToString() } })
            : Results.StatusCode(401));
        app.MapGet(api + "gamelist/v2/users/me/titles", (HttpRequest r, int limit, int offset) =>
        {
            if (Bearer(r, "psn") is not { } account) return Results.StatusCode(401);
            var titles = All(account["titles"]).Select(id => Title(id.ToString())).OfType<JsonNode>()
                .Select(t => new { titleId = t["titleId"]!.ToString(), name = t["name"]!.ToString(), imageUrl = $"https://image.example/psn/{t["titleId"]}.png" })
                .ToList();
            return Page(titles, offset, Math.Min(limit, pageSize), (page, next) => new { titles = page, nextOffset = next, totalItemCount = titles.Count });
        });
        app.MapGet(api + "trophy/v1/users/me/titles/trophyTitles", (HttpRequest r, string npTitleIds) =>
        {
            if (Bearer(r, "psn") is not { } account) return Results.StatusCode(401);
            string[] ids = npTitleIds.Split(',');
            if (ids.Length > 5) return Results.StatusCode(400);
            return Results.Json(new
            {
                titles = ids.Select(Title).OfType<JsonNode>().Select(t => new
                {
                    npTitleId = t["titleId"]!.ToString(),
                    trophyTitles = t["npCommunicationId"] is null ? [] : new[]
                    {
                        new
                        {
                            npCommunicationId = t["npCommunicationId"]!.ToString(),
                            npServiceName = t["npServiceName"]!.ToString(),
                            definedTrophies = Grades(All(t["trophies"])),
                            earnedTrophies = Grades(All(t["trophies"]).Where(x => Earned(account, t, x) is not null)),
                        },
                    },
                }),
            });
        });
        app.MapGet(api + "trophy/v1/npCommunicationIds/{id}/trophyGroups/all/trophies", (HttpRequest r, string id) =>
            Bearer(r, "psn") is null ? Results.StatusCode(401)
            : Set(id) is not { } set ? Results.NotFound()
            : Results.Json(new
            {
                trophies = All(set["trophies"]).Select(x => new
                {
                    trophyId = (int)x["trophyId"]!,
                    trophyName = x["trophyName"]!.ToString(),
                    trophyDetail = x["trophyDetail"]!.ToString(),
                    trophyIconUrl = $"https://image.example/psn/{id}/{x["trophyId"]}.png",
                    trophyHidden = (bool)x["trophyHidden"]!,
                    trophyType = x["trophyType"]!.ToString(),
                }),
            }));
        app.MapGet(api + "trophy/v1/users/me/npCommunicationIds/{id}/trophyGroups/all/trophies", (HttpRequest r, string id) =>
            Bearer(r, "psn") is not { } account ? Results.StatusCode(401)
            : Set(id) is not { } set ? Results.NotFound()
            : Results.Json(new
            {
                trophies = All(set["trophies"]).Select(x => new
                {
                    trophyId = (int)x["trophyId"]!,
                    earned = Earned(account, set, x) is not null,
                    earnedDateTime = Earned(account, set, x),
                    trophyEarnedRate = x["trophyEarnedRate"]!.ToString(),
                }),
            }));
    }

    private static string? Earned(JsonNode account, JsonNode set, JsonNode trophy) =>
        account["earned"]?[set["npCommunicationId"]!.ToString()]?[trophy["trophyId"]!.ToString()]?.ToString();

    private static Dictionary<string, int> Grades(IEnumerable<JsonNode> trophies) =>
        new[] { "bronze", "silver", "gold", "platinum" }.ToDictionary(g => g, g => trophies.Count(t => t["trophyType"]!.ToString() == g));

    // ---- Xbox -------------------------------------------------------------------------------

    private static void MapXbox(WebApplication app, JsonNode xbox)
    {
        JsonNode? Title(string? id) => Find(xbox["titles"], "titleId", id);
        // Every Xbox call carries "XBL3.0 x={uhs};{XSTS token}" of the account it reads.
        JsonNode? Signed(HttpRequest r, string xuid) =>
            r.Headers.Authorization.ToString() is { } h && h.StartsWith("XBL3.0 x=") && h.IndexOf(';') is int i and > 0
            && Redeem(h[(i + 1)..], "xsts") is { } a && a["uhs"]!.ToString() == h[9..i] && a["xuid"]!.ToString() == xuid
            && r.Headers["x-xbl-contract-version"] == "2" ? a : null;

        // Neither client_id, redirect_uri nor scope is checked, and a code may be reused; a real
        // OAuth token endpoint takes a code once and requires the redirect URI used at sign-in.
        app.MapPost("/login.live.com/oauth20_token.srf", (HttpRequest r) =>
            Grant(r, xbox, n => Form(r, n)) is { } account
                ? Results.Json(new { access_token = Issue("ms", account), refresh_token = Issue("refresh", account), token_type = "bearer" })
                : Results.Json(new { error = "invalid_grant" }, statusCode: 400));
        app.MapPost("/user.auth.xboxlive.com/user/authenticate", async (HttpRequest r) =>
        {
            JsonNode? body = await JsonNode.ParseAsync(r.Body);
            return Redeem(body?["Properties"]?["RpsTicket"]?.ToString(), "ms") is { } account
                ? Results.Json(new { Token = Issue("user", account) })
                : Results.StatusCode(401);
        });
        // RelyingParty and SandboxId in the body are ignored, so the same token comes back
        // whatever relying party is asked for.
        app.MapPost("/xsts.auth.xboxlive.com/xsts/authorize", async (HttpRequest r) =>
        {
            JsonNode? body = await JsonNode.ParseAsync(r.Body);
            if (Redeem(body?["Properties"]?["UserTokens"]?[0]?.ToString(), "user") is not { } account) return Results.StatusCode(401);
            return Results.Json(new
            {
                Token = Issue("xsts", account),
                DisplayClaims = new { xui = new[] { new { uhs = account["uhs"]!.ToString(), xid = account["xuid"]!.ToString(), gtg = account["gamertag"]!.ToString() } } },
            });
        });
        app.MapGet("/titlehub.xboxlive.com/users/xuid({xuid})/titles/titlehistory/decoration/{decorations}", (HttpRequest r, string xuid) =>
        {
            if (Signed(r, xuid) is not { } account) return Results.StatusCode(401);
            return Results.Json(new
            {
                xuid,
                titles = All(account["titles"]).Select(id => Title(id.ToString())).OfType<JsonNode>().Select(t => new
                {
                    titleId = t["titleId"]!.ToString(),
                    name = t["name"]!.ToString(),
                    type = t["type"]!.ToString(),
                    displayImage = $"https://image.example/xbox/{t["titleId"]}.png",
                    detail = new { productId = t["productId"]?.ToString() },
                    achievement = new
                    {
                        currentAchievements = account["unlocked"]?[t["titleId"]!.ToString()]?.AsObject().Count ?? 0,
                        totalAchievements = All(t["achievements"]).Count(),
                    },
                }),
            });
        });
        app.MapGet("/achievements.xboxlive.com/users/xuid({xuid})/achievements", (HttpRequest r, string xuid, string titleId) =>
        {
            if (Signed(r, xuid) is not { } account) return Results.StatusCode(401);
            JsonNode? unlocked = account["unlocked"]?[titleId];
            return Results.Json(new
            {
                achievements = All(Title(titleId)?["achievements"]).Select(a => new
                {
                    name = a["name"]!.ToString(),
                    description = a["description"]!.ToString(),
                    lockedDescription = a["lockedDescription"]!.ToString(),
                    isSecret = (bool)a["isSecret"]!,
                    progressState = unlocked?[a["name"]!.ToString()] is null ? "NotStarted" : "Achieved",
                    progression = new { timeUnlocked = unlocked?[a["name"]!.ToString()]?.ToString() ?? "0001-01-01T00:00:00Z" },
                    mediaAssets = new[] { new { url = $"https://image.example/xbox/{titleId}/{Uri.EscapeDataString(a["name"]!.ToString())}.png" } },
                    rarity = new { currentPercentage = (double)a["rarity"]! },
                }),
            });
        });
    }
}
