/*
 * Covers sign-in and library sync for GOG, Epic, PlayStation and Xbox against a TestHost service.
 * In each class, a sign-in with a code, an NPSSO or a refresh token stores account details in
 * settings, and the test then syncs and reads back the stored games and a game profile. The
 * failure tests check two paths: a refused credential throws during sign-in, while a login lost
 * before a sync comes back as an Error in the sync result. Static helpers that pull codes out of
 * redirect addresses or JSON pages are checked without any service.
 */
using System.Net;
using Showcase.Core.Epic;
using Showcase.Core.Gog;
using Showcase.Core.Models;
using Showcase.Core.Psn;
using Showcase.Core.Sync;
using Showcase.Core.Xbox;

namespace Showcase.Tests;

public class GogTests
{
    [Fact]
    public async Task A_login_code_signs_in_and_a_sync_reads_every_page()
    {
        var service = TestHost.NewService();
        // A code sign-in sets IsLoggedIn and saves the account name in settings.
        await service.GogAuth.LoginWithCodeAsync("GOG-CODE-1", CancellationToken.None);
        Assert.True(service.GogAuth.IsLoggedIn);
        Assert.Equal("galaxy_fan", service.Settings.Load().GogUsername);

        Assert.Equal("GOG: 3 games", (await service.SyncAsync(Platforms.Gog)).ToString());

        Game stardew = service.Library.GetGames().Single(g => g.Title == "Stardew Valley");
        Assert.Equal("1207658924", stardew.ExternalId);
        // Operating-system support flags are stored per game, and the second game checked lacks
        // Mac.
        Assert.True(stardew.SupportsWindows && stardew.SupportsMac && stardew.SupportsLinux);
        Assert.False(service.Library.GetGames().Single(g => g.ExternalId == "1207664643").SupportsMac);
        Assert.Equal("https://www.gog.com/game/stardew_valley", stardew.StoreUrl);

        // GetProfileAsync uses the stored copy to fetch the release date and screenshots.
        var profile = await service.GetProfileAsync(stardew);
        Assert.Equal("2016-02-26", profile.ReleaseDate);
        Assert.Single(profile.Screenshots);
    }

    [Fact]
    public async Task A_refused_code_throws_what_the_accounts_window_shows_and_a_lost_login_fails_the_sync()
    {
        var service = TestHost.NewService();
        // A refused code surfaces as an HttpRequestException carrying the 400 status, and the
        // service stays signed out.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => service.GogAuth.LoginWithCodeAsync("WRONG", CancellationToken.None));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.False(service.GogAuth.IsLoggedIn);

        // Setting only a refresh token that the host refuses makes the sync return an Error asking
        // to log in again.
        service.Settings.Update(s => s.GogRefreshToken = "refresh-forgotten");
        Assert.Contains("log in to GOG again", (await service.SyncAsync(Platforms.Gog)).Error);
    }

    [Fact]
    public void The_code_comes_out_of_the_login_success_address()
    {
        // ExtractCode reads the code query value and returns null when there is none.
        Assert.Equal("abc123", GogAuth.ExtractCode("https://embed.gog.com/on_login_success?origin=client&code=abc123"));
        Assert.Null(GogAuth.ExtractCode("https://embed.gog.com/on_login_success?origin=client"));
        // IsLoginRedirect recognises the login-success address and rejects the auth page.
        Assert.True(GogAuth.IsLoginRedirect(new Uri("https://embed.gog.com/on_login_success?origin=client&code=x")));
        Assert.False(GogAuth.IsLoginRedirect(new Uri("https://auth.gog.com/auth")));
    }
}

public class EpicTests
{
    [Fact]
    public async Task A_code_signs_in_and_a_sync_follows_the_cursor_pages()
    {
        var service = TestHost.NewService();
        await service.EpicAuth.LoginWithCodeAsync("EPIC-CODE-1", CancellationToken.None);
        // The code sign-in saves the Epic display name in settings.
        Assert.Equal("EpicPlayer", service.Settings.Load().EpicDisplayName);

        Assert.Equal("Epic: 3 games", (await service.SyncAsync(Platforms.Epic)).ToString());

        Game control = service.Library.GetGames().Single(g => g.Title == "Control");
        Assert.Equal("Calluna", control.ExternalId);
        // The wide image becomes ImageUrl and the tall one becomes PosterUrl.
        Assert.EndsWith("/wide.jpg", control.ImageUrl);
        Assert.EndsWith("/tall.jpg", control.PosterUrl);
    }

    [Fact]
    public async Task A_refused_refresh_signs_in_again_with_a_browser_code_or_fails_without_one()
    {
        string? webCode = "EPIC-CODE-1";
        // The epicWebCode delegate reads the local webCode on each call, so setting it to null
        // changes the next sign-in attempt.
        var service = TestHost.NewService(epicWebCode: _ => Task.FromResult<string?>(webCode));
        service.Settings.Update(s => s.EpicRefreshToken = "refresh-expired");

        // The expired refresh token is refused, and the service signs in again with the browser
        // code, so the sync still finds three games.
        Assert.Equal(3, (await service.SyncAsync(Platforms.Epic)).Count);

        webCode = null;
        service.Settings.Update(s => s.EpicRefreshToken = "refresh-expired");
        // With no browser code left, the refused refresh ends in an Error result instead of an
        // exception.
        Assert.Contains("sign in to Epic again", (await service.SyncAsync(Platforms.Epic)).Error);
    }

    [Fact]
    public void The_code_comes_out_of_the_redirect_page_only()
    {
        // ExtractCode reads authorizationCode from the redirect JSON. A null code or an HTML page
        // gives null.
        Assert.Equal("c0de", EpicAuth.ExtractCode("""{"warning":"Do not share","redirectUrl":"https://x","authorizationCode":"c0de","sid":null}"""));
        Assert.Null(EpicAuth.ExtractCode("""{"warning":"Do not share","authorizationCode":null,"sid":null}"""));
        Assert.Null(EpicAuth.ExtractCode("<html>Sign in</html>"));
    }
}

public class PsnTests
{
    private const string Npsso = "npsso0123456789npsso0123456789npsso0123456789npsso0123456789abcd";

    [Fact]
    public async Task An_NPSSO_signs_in_and_a_sync_stores_games_with_trophy_counts()
    {
        var service = TestHost.NewService();
        // The NPSSO sign-in stores the online id in settings.
        await service.PsnAuth.LoginWithNpssoAsync(Npsso, CancellationToken.None);
        Assert.Equal("astro_fan", service.Settings.Load().PsnOnlineId);

        Assert.Equal("PlayStation: 3 games", (await service.SyncAsync(Platforms.Psn)).ToString());

        var games = service.Library.GetGames().ToDictionary(g => g.ExternalId);
        // Trophy counts land in the achievement fields, here 2 of 4. Another game is perfect, and
        // the third has no trophy data, so its total stays null.
        Assert.Equal((2, 4), (games["PPSA01234_00"].AchievementsUnlocked, games["PPSA01234_00"].AchievementsTotal));
        Assert.True(games["CUSA00001_00"].IsPerfect);
        Assert.Null(games["PPSA09999_00"].AchievementsTotal);
    }

    [Fact]
    public async Task A_refused_NPSSO_says_so()
    {
        var service = TestHost.NewService();
        // A refused NPSSO throws LibrarySyncException, not the HttpRequestException the GOG and
        // Xbox sign-ins throw.
        await Assert.ThrowsAsync<LibrarySyncException>(() => service.PsnAuth.LoginWithNpssoAsync("expired", CancellationToken.None));
        Assert.False(service.PsnAuth.IsLoggedIn);
    }

    [Fact]
    public async Task A_profile_joins_the_trophies_with_what_was_earned()
    {
        var service = TestHost.NewService();
        // Signing in with a code is a second way in, used here instead of an NPSSO.
        await service.PsnAuth.LoginWithCodeAsync("v3.PSN-CODE-1", CancellationToken.None);
        Game astro = new() { Platform = Platforms.Psn, ExternalId = "PPSA01234_00", Title = "Astro Bot" };

        var profile = await service.GetProfileAsync(astro);

        Assert.Equal(["platinum", "bronze", "gold", "silver"], profile.Achievements.Select(a => a.Tier));
        Assert.Equal(2, profile.UnlockedCount);
        var firstSteps = profile.Achievements.Single(a => a.Name == "First Steps");
        // The earned time and the global rarity are joined onto each trophy, while a hidden,
        // unearned trophy keeps UnlockedAt null.
        Assert.Equal(DateTimeOffset.Parse("2024-09-06T10:00:00Z"), firstSteps.UnlockedAt);
        Assert.Equal(91.0, firstSteps.GlobalPercent);
        Assert.True(profile.Achievements.Single(a => a.Name == "Big Bot") is { Hidden: true, Unlocked: false, UnlockedAt: null });
        // A title without trophy data gives an empty achievement list rather than an error.
        Assert.Empty((await service.GetProfileAsync(new Game { Platform = Platforms.Psn, ExternalId = "PPSA09999_00", Title = "Demo" })).Achievements);
    }

    [Fact]
    public void NPSSO_and_codes_are_read_only_from_what_carries_them()
    {
        // ExtractNpsso needs the npsso field of a JSON object. An error object or a bare word
        // gives null.
        Assert.Equal(Npsso, PsnAuth.ExtractNpsso($$"""{"npsso":"{{Npsso}}"}"""));
        Assert.Null(PsnAuth.ExtractNpsso("""{"error":"Invalid login"}"""));
        Assert.Null(PsnAuth.ExtractNpsso("npsso"));
        // CodeFromRedirect reads the code query value of the app redirect and returns null when
        // the redirect carries an error instead.
        Assert.Equal("v3.abc", PsnAuth.CodeFromRedirect(new Uri("com.scee.psxandroid.scecompcall://redirect/?code=v3.abc&cid=1")));
        Assert.Null(PsnAuth.CodeFromRedirect(new Uri("com.scee.psxandroid.scecompcall://redirect/?error=login_required")));
        Assert.True(PsnAuth.IsRedirect(new Uri("com.scee.psxandroid.scecompcall://redirect/?code=x")));
    }
}

public class XboxTests
{
    [Fact]
    public async Task A_code_signs_in_and_a_sync_stores_games_with_counts_and_product_ids()
    {
        var service = TestHost.NewService();
        await service.XboxAuth.LoginWithCodeAsync("M.XBOX-CODE-1", CancellationToken.None);
        // The code sign-in stores the gamertag in settings.
        Assert.Equal("MasterChief", service.Settings.Load().XboxGamertag);

        Assert.Equal("Xbox: 1 games", (await service.SyncAsync(Platforms.Xbox)).ToString());

        Game halo = Assert.Single(service.Library.GetGames());
        // ExternalId holds the title id, and ClientId holds the store product id.
        Assert.Equal(("219630713", "9PP5G1F0C2B6"), (halo.ExternalId, halo.ClientId));
        Assert.Equal((1, 3), (halo.AchievementsUnlocked, halo.AchievementsTotal));

        var profile = await service.GetProfileAsync(halo);
        var finished = profile.Achievements.Single(a => a.Unlocked);
        // Name, description and rarity come from the title's achievement list, and only this
        // achievement is unlocked, with its time.
        Assert.Equal(("Finish the Fight", "Finish the campaign.", 25.5), (finished.Name, finished.Description, finished.GlobalPercent));
        Assert.Equal(DateTimeOffset.Parse("2023-11-20T18:00:00Z"), finished.UnlockedAt);
        var secret = profile.Achievements.Single(a => a.Name == "Secret Sharer");
        Assert.True(secret.Hidden);
        Assert.Null(secret.UnlockedAt);
        // A locked achievement that is not hidden keeps its own description.
        Assert.Equal("Win a match.", profile.Achievements.Single(a => a.Name == "Spartan").Description);
    }

    [Fact]
    public async Task A_refused_code_fails_the_sign_in_and_a_lost_refresh_without_a_browser_code_fails_the_sync()
    {
        var service = TestHost.NewService();
        // A refused code throws HttpRequestException and leaves the service signed out.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.XboxAuth.LoginWithCodeAsync("M.WRONG", CancellationToken.None));
        Assert.False(service.XboxAuth.IsLoggedIn);

        service.Settings.Update(s => s.XboxRefreshToken = "refresh-expired");
        // No browser-code delegate is supplied, so a refused refresh fails the sync with a request
        // to sign in again.
        Assert.Contains("sign in to Xbox again", (await service.SyncAsync(Platforms.Xbox)).Error);
    }

    [Fact]
    public void The_code_comes_out_of_the_desktop_redirect()
    {
        Assert.Equal("M.abc", XboxAuth.CodeFromRedirect(new Uri("https://login.live.com/oauth20_desktop.srf?code=M.abc&lc=1033")));
        Assert.Null(XboxAuth.CodeFromRedirect(new Uri("https://login.live.com/oauth20_desktop.srf?error=access_denied")));
        // IsRedirect accepts the desktop redirect even when it carries an error, while
        // CodeFromRedirect returns null for that same address.
        Assert.True(XboxAuth.IsRedirect(new Uri("https://login.live.com/oauth20_desktop.srf?error=access_denied")));
    }
}
