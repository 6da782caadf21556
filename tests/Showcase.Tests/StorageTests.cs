/*
 * Tests the library and settings stores of a fresh TestHost service directly, with no provider
 * involved. ReplacePlatformGames swaps one platform's rows for a new list. For ids that survive,
 * it keeps their hidden flag and first-seen time, and it records the time passed in as the last
 * successful sync. Manual copies and settings are stored next to these rows and must survive other
 * platforms' replacements.
 */
using Showcase.Core.Models;
using Showcase.Core.Physical;

namespace Showcase.Tests;

public class StorageTests
{
    private static Game Steam(string id, string title) => new() { Platform = Platforms.Steam, ExternalId = id, Title = title };

    [Fact]
    public void A_hidden_copy_reads_back_hidden_and_a_sync_keeps_it_and_its_first_seen()
    {
        var service = TestHost.NewService();
        var first = DateTimeOffset.Parse("2025-01-01T00:00:00Z");
        service.Library.ReplacePlatformGames(Platforms.Steam, [Steam("10", "Alpha"), Steam("20", "Beta")], first);
        service.Library.SetHidden(Platforms.Steam, "10", true);

        // In this second replace, id 10 stays with a new title, 20 drops out, and 30 is new,
        // stamped one day later.
        service.Library.ReplacePlatformGames(Platforms.Steam, [Steam("10", "Alpha Remastered"), Steam("30", "Gamma")], first.AddDays(1));

        var games = service.Library.GetGames().ToDictionary(g => g.ExternalId);
        Assert.Equal(["10", "30"], games.Keys.Order());
        // The hidden flag and the original FirstSeen carry over by id, while the title comes from
        // the new data.
        Assert.True(games["10"].IsHidden);
        Assert.Equal("Alpha Remastered", games["10"].Title);
        Assert.Equal(first, games["10"].FirstSeen);
        Assert.Equal(first.AddDays(1), games["30"].FirstSeen);
        Assert.False(games["30"].IsHidden);
        // The time passed to ReplacePlatformGames becomes the platform's last successful sync.
        Assert.Equal(first.AddDays(1), service.Library.GetLastSuccessfulSyncs()[Platforms.Steam]);
    }

    [Fact]
    public void A_platform_sync_and_deleting_a_physical_copy_leave_other_platforms_alone()
    {
        var service = TestHost.NewService();
        Game copy = PhysicalProvider.NewGame("Alpha", "Nintendo Switch");
        service.Library.SaveManualGame(copy);
        // This Steam copy reuses the physical copy's ExternalId, so the later delete has to tell
        // the rows apart by platform as well as by id.
        service.Library.ReplacePlatformGames(Platforms.Steam, [Steam(copy.ExternalId, "Alpha")], DateTimeOffset.UtcNow);
        // Replacing GOG with an empty list must leave the rows of other platforms untouched.
        service.Library.ReplacePlatformGames(Platforms.Gog, [], DateTimeOffset.UtcNow);

        service.Library.DeleteManualGame(copy.ExternalId);

        Assert.Equal(Platforms.Steam, Assert.Single(service.Library.GetGames()).Platform);
    }

    [Fact]
    public void Settings_are_defaults_until_updated_and_then_load_again()
    {
        var service = TestHost.NewService();
        // Before any Update, Load returns defaults, with Theme null.
        Assert.Null(service.Settings.Load().Theme);

        service.Settings.Update(s => s.Theme = "dark");
        // Each Update changes only its own field, and both changes survive to the next Load.
        service.Settings.Update(s => s.ListLayout = true);

        var loaded = service.Settings.Load();
        Assert.Equal("dark", loaded.Theme);
        Assert.True(loaded.ListLayout);
    }
}
