/*
 * Exercises the Steam provider through a TestHost service: key-based and browser-token sign-in,
 * private profiles, per-game profiles, and parsing of tokens and the local account file. Each test
 * writes settings with Settings.Update first, and SyncAsync or GetProfileAsync then reads them.
 * The SteamId chosen decides the outcome: the id ending in 1 has a library and the one ending in 2
 * is reported private. Failures are read from the result's Error text rather than caught as
 * exceptions.
 */
using Showcase.Core.Models;
using Showcase.Core.Steam;

namespace Showcase.Tests;

public class SteamTests
{
    /// <summary>
    /// Parse accepts this three-part string and reads from it a SteamID and an expiry that
    /// IsExpired reports as not yet passed.
    /// </summary>
    private const string Token = "eyJhbGciOiJub25lIn0.eyJzdWIiOiI3NjU2MTE5ODAwMDAwMDAwMSIsImV4cCI6NDEwMjQ0NDgwMH0.standin";
    /// <summary>
    /// Same shape as Token, but its expiry has already passed, so IsExpired is true even with a
    /// zero margin.
    /// </summary>
    private const string ExpiredToken = "eyJhbGciOiJub25lIn0.eyJzdWIiOiI3NjU2MTE5ODAwMDAwMDAwMSIsImV4cCI6MTYwMDAwMDAwMH0.standin";

    [Fact]
    public async Task A_sync_with_a_Web_API_key_stores_the_owned_games_with_their_art()
    {
        var service = TestHost.NewService();
        // The Web API key and the SteamId are both set before the sync runs.
        service.Settings.Update(s => { s.SteamApiKey = "STEAM-KEY-1"; s.SteamId = "76561198000000001"; });

        Assert.Equal("Steam: 3 games", (await service.SyncAsync(Platforms.Steam)).ToString());

        Game hades = service.Library.GetGames().Single(g => g.Title == "Hades");
        Assert.Equal("1145360", hades.ExternalId);
        Assert.Equal("https://store.steampowered.com/app/1145360", hades.StoreUrl);
        // The poster path ends with the app id followed by a fixed portrait file name.
        Assert.EndsWith("/1145360/library_600x900.jpg", hades.PosterUrl);
    }

    [Fact]
    public async Task A_web_sign_in_syncs_with_the_browser_token_and_fails_without_one()
    {
        SteamWebToken? token = SteamWebToken.Parse(Token);
        // The webToken delegate closes over the local token variable, so setting it to null later
        // makes the next sync see no browser token.
        var service = TestHost.NewService(webToken: _ => Task.FromResult(token));
        service.Settings.Update(s => { s.SteamWebSignIn = true; s.SteamId = token!.SteamId; });
        // Web sign-in plus a SteamId is enough for IsConfigured, with no Web API key.
        Assert.True(service.Provider(Platforms.Steam).IsConfigured);

        Assert.Equal(3, (await service.SyncAsync(Platforms.Steam)).Count);

        token = null;
        // Without a token the sync does not throw. It returns a result whose Error asks the user
        // to sign in again.
        Assert.Contains("sign in to Steam again", (await service.SyncAsync(Platforms.Steam)).Error);
    }

    [Fact]
    public async Task A_private_profile_fails_saying_so()
    {
        var service = TestHost.NewService();
        service.Settings.Update(s => { s.SteamApiKey = "STEAM-KEY-1"; s.SteamId = "76561198000000002"; });

        // A private profile also comes back as an Error in the result, not as an exception.
        Assert.Contains("private", (await service.SyncAsync(Platforms.Steam)).Error);
    }

    [Fact]
    public async Task A_profile_joins_the_schema_the_unlocks_and_the_global_rates()
    {
        var service = TestHost.NewService();
        service.Settings.Update(s => { s.SteamApiKey = "STEAM-KEY-1"; s.SteamId = "76561198000000001"; });

        var profile = await service.GetProfileAsync(SteamProvider.NewGame("367520", "Hollow Knight"));

        // The schema gives four achievements, and the player's unlocks mark two of them.
        // UnlockedAt is converted from Unix seconds to a DateTimeOffset.
        Assert.Equal(4, profile.Achievements.Count);
        Assert.Equal(2, profile.UnlockedCount);
        Assert.True(profile.HasUnlockDates);
        var grimm = profile.Achievements.Single(a => a.Name == "Grimm");
        Assert.True(grimm.Unlocked && grimm.Hidden);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700500000), grimm.UnlockedAt);
        // A hidden, locked achievement shows a fixed placeholder in DisplayDescription instead of
        // its own text.
        Assert.Equal("Hidden achievement", profile.Achievements.Single(a => a.Name == "Steel Soul").DisplayDescription);
        // GlobalPercent is filled from the global rates and keeps its fractional part.
        Assert.Equal(72.5, profile.Achievements.Single(a => a.Name == "Falsehood").GlobalPercent);
        Assert.Equal(["Action", "Adventure"], profile.Genres);
        Assert.Equal("Team Cherry", profile.DeveloperText);
        Assert.Equal(2, profile.Screenshots.Count);
        Assert.Empty(profile.Problems);
        var hades = await service.GetProfileAsync(SteamProvider.NewGame("1145360", "Hades"));
        // The second app has one achievement and no unlocks, yet HasUnlockDates is still true, so
        // that flag does not depend on any unlock having happened.
        Assert.Equal((1, 0, true), (hades.Achievements.Count, hades.UnlockedCount, hades.HasUnlockDates));
    }

    [Fact]
    public async Task A_game_without_stats_still_shows_its_details_with_the_problem()
    {
        var service = TestHost.NewService();
        service.Settings.Update(s => { s.SteamApiKey = "STEAM-KEY-1"; s.SteamId = "76561198000000001"; });

        var profile = await service.GetProfileAsync(SteamProvider.NewGame("620", "Portal 2"));

        Assert.Empty(profile.Achievements);
        Assert.Equal("18 Apr, 2011", profile.ReleaseDate);
        // With no stats the achievement list is empty and one problem is reported, while store
        // details such as the release date text still fill in.
        Assert.Contains("no stats", Assert.Single(profile.Problems));
    }

    [Fact]
    public void Tokens_parse_with_their_SteamID_and_expiry_and_anything_else_is_null()
    {
        var good = SteamWebToken.Parse(Token)!;
        Assert.Equal("76561198000000001", good.SteamId);
        // IsExpired takes a safety margin, and with ten minutes the good token still counts as
        // valid.
        Assert.False(good.IsExpired(TimeSpan.FromMinutes(10)));
        Assert.True(SteamWebToken.Parse(ExpiredToken)!.IsExpired(TimeSpan.Zero));
        // Any string not shaped like a token, including an HTML sign-in page, parses to null
        // instead of throwing.
        Assert.Null(SteamWebToken.Parse("not.a-token.at all"));
        Assert.Null(SteamWebToken.Parse("<html>Sign in</html>"));
        // FromConfigResponse pulls data.webapi_token out of the JSON. A missing field or a
        // non-JSON page gives null.
        Assert.Equal(Token, SteamWebToken.FromConfigResponse($$$"""{"success":1,"data":{"webapi_token":"{{{Token}}}"}}""")!.Token);
        Assert.Null(SteamWebToken.FromConfigResponse("""{"success":1,"data":{}}"""));
        Assert.Null(SteamWebToken.FromConfigResponse("<html>Sign in</html>"));
    }

    [Fact]
    public void The_local_accounts_come_from_loginusers_vdf()
    {
        string steam = Directory.CreateTempSubdirectory("steam").FullName;
        Directory.CreateDirectory(Path.Combine(steam, "config"));
        // A minimal loginusers.vdf made of nested quoted keys and values, with escaped quotes
        // inside one value.
        File.WriteAllText(Path.Combine(steam, "config", "loginusers.vdf"), """
            "users"
            {
                "76561198000000001"
                {
                    "AccountName"       "gaben_fan"
                    "PersonaName"       "Gabe \"the\" Fan"
                    "MostRecent"        "1"
                }
                "76561198000000002"
                {
                    "AccountName"       "second"
                }
            }
            """);

        var accounts = SteamLocal.GetLocalAccounts(steam);

        // Accounts come back in file order, and an account without PersonaName gets null for it.
        Assert.Equal(["76561198000000001", "76561198000000002"], accounts.Select(a => a.SteamId));
        Assert.Equal("Gabe \"the\" Fan", accounts[0].PersonaName);
        Assert.Null(accounts[1].PersonaName);
        // A folder without the file yields an empty list rather than an exception.
        Assert.Empty(SteamLocal.GetLocalAccounts(Path.Combine(steam, "missing")));
    }
}
