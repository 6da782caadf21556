/*
 * Drives the sync pipeline with a Nintendo page delegate and a Steam token delegate. The tests
 * check paging, failure results, cancellation, and that one store's failure leaves the others
 * running. SyncAllAsync visits only the stores whose settings are on, and a store's last
 * successful sync time is recorded only when that store succeeds.
 */
using Showcase.Core.Models;
using Showcase.Core.Util;

namespace Showcase.Tests;

public class SyncTests
{
    /// <summary>
    /// Serialises the records as a JSON array of objects with transactionId, title and platform,
    /// the text the page delegate hands back.
    /// </summary>
    private static string Page(params (string Id, string Title)[] records) =>
        System.Text.Json.JsonSerializer.Serialize(records.Select(r => new { transactionId = r.Id, title = r.Title, platform = "Nintendo Switch" }));

    [Fact]
    public async Task A_Nintendo_sync_reads_pages_until_one_adds_nothing_and_stores_the_games()
    {
        List<int> asked = [];
        var service = TestHost.NewService(nintendoPage: (page, _) =>
        {
            asked.Add(page);
            // Page 1 adds two games, page 2 one new game and one repeat, and page 3 only a repeat.
            // Paging stops after page 3 because it adds nothing, leaving three games.
            return Task.FromResult<string?>(page switch
            {
                1 => Page(("t1", "Metroid Dread"), ("t2", "Pikmin 4")),
                2 => Page(("t3", "Splatoon 3"), ("t1", "Metroid Dread")),
                _ => Page(("t3", "Splatoon 3")),
            });
        });
        service.Settings.Update(s => s.NintendoWebSignIn = true);

        var results = await service.SyncAllAsync(TestHost.NoProgress, CancellationToken.None);

        Assert.Equal("Nintendo: 3 games", Assert.Single(results).ToString());
        Assert.Equal([1, 2, 3], asked);
        // Games repeated across pages are stored once, and the titles read back in this order.
        Assert.Equal(["Metroid Dread", "Pikmin 4", "Splatoon 3"], service.Library.GetGames().Select(g => g.Title));
        Assert.Contains(Platforms.Nintendo, service.Library.GetLastSuccessfulSyncs().Keys);
    }

    [Fact]
    public async Task A_signed_out_first_page_fails_the_sync_and_records_no_time()
    {
        var service = TestHost.NewService();
        // No page delegate is passed, so the first page comes back as signed out.
        service.Settings.Update(s => s.NintendoWebSignIn = true);

        var result = await service.SyncAsync(Platforms.Nintendo);

        Assert.StartsWith("Nintendo: failed: ", result.ToString());
        Assert.Contains("sign in to Nintendo again", result.Error);
        // A failed sync records no last-sync time.
        Assert.Empty(service.Library.GetLastSuccessfulSyncs());
    }

    [Fact]
    public async Task Nothing_configured_syncs_nothing_and_a_physical_copy_has_an_empty_profile()
    {
        var service = TestHost.NewService();

        // With no store configured, SyncAllAsync returns no results at all rather than failures.
        Assert.Empty(await service.SyncAllAsync(TestHost.NoProgress, CancellationToken.None));
        // A physical copy has no remote profile, so its profile has no achievements.
        var profile = await service.GetProfileAsync(Showcase.Core.Physical.PhysicalProvider.NewGame("Zelda", "Nintendo Switch"));
        Assert.Empty(profile.Achievements);
    }

    [Fact]
    public async Task A_cancelled_sync_propagates()
    {
        var service = TestHost.NewService(nintendoPage: (_, ct) => Task.FromCanceled<string?>(ct));
        service.Settings.Update(s => s.NintendoWebSignIn = true);

        // A cancelled token makes the sync throw instead of turning the cancellation into a failed
        // result like other errors.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.SyncAsync(service.Provider(Platforms.Nintendo), TestHost.NoProgress, new CancellationToken(true)));
    }

    [Fact]
    public async Task A_store_that_times_out_fails_alone_and_the_next_store_still_syncs()
    {
        var service = TestHost.NewService(
            webToken: _ => Task.FromException<Showcase.Core.Steam.SteamWebToken?>(new TaskCanceledException("The request timed out.")),
            nintendoPage: (_, _) => Task.FromResult<string?>(Page(("t1", "Metroid Dread"))));
        service.Settings.Update(s => { s.SteamWebSignIn = true; s.SteamId = "76561198000000001"; s.NintendoWebSignIn = true; });

        var results = await service.SyncAllAsync(TestHost.NoProgress, CancellationToken.None);

        // Steam fails with the timeout message, and Nintendo still syncs after it. Only Nintendo
        // gets a last-sync time.
        Assert.Equal(["Steam: failed: The request timed out.", "Nintendo: 1 games"], results.Select(r => r.ToString()));
        Assert.Equal([Platforms.Nintendo], service.Library.GetLastSuccessfulSyncs().Keys);
    }

    [Fact]
    public void A_timeout_is_transient_but_a_requested_cancellation_is_not()
    {
        // A TaskCanceledException counts as transient only while the caller's token is not
        // cancelled. This is how a timeout is told apart from a requested cancel.
        Assert.True(Http.IsTransient(new TaskCanceledException(), CancellationToken.None));
        Assert.False(Http.IsTransient(new TaskCanceledException(), new CancellationToken(true)));
        Assert.True(Http.IsTransient(new HttpRequestException(), CancellationToken.None));
        // Exceptions of other types, such as InvalidOperationException, are not transient.
        Assert.False(Http.IsTransient(new InvalidOperationException(), CancellationToken.None));
    }
}
