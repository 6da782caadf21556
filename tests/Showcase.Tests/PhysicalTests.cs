/*
 * Runs a physical copy through cover search, save, edit and delete against a TestHost service. The
 * checks confirm that the chosen cover supplies the store id and link, and that the console
 * decides the label and family. The edit saves the stored copy again, and the later Assert.Single
 * shows this replaces the row instead of adding a second one.
 */
using Showcase.Core.Models;
using Showcase.Core.Physical;

namespace Showcase.Tests;

public class PhysicalTests
{
    [Fact]
    public async Task A_copy_with_a_found_cover_is_saved_edited_and_removed()
    {
        var service = TestHost.NewService();
        Assert.Contains("Nintendo Switch", PhysicalProvider.Consoles);
        var covers = await PhysicalProvider.FindCoversAsync("hades", "Nintendo Switch", CancellationToken.None);
        // FindCoversAsync returns candidates from several stores in this order, and covers[0] is
        // the Steam one applied below.
        Assert.Equal(["Steam", "GOG"], covers.Select(c => c.Source));

        Game copy = PhysicalProvider.NewGame("Hades", "Nintendo Switch");
        PhysicalProvider.ApplyCover(copy, covers[0]);
        service.Library.SaveManualGame(copy);
        Game stored = Assert.Single(service.Library.GetGames());
        Assert.Equal(("1145360", "https://store.steampowered.com/app/1145360"), (stored.ClientId, stored.StoreUrl));
        Assert.Equal("Switch cartridge", stored.PlatformLabel);
        Assert.Equal(Platforms.Nintendo, stored.Family);

        stored.Console = "PlayStation 5";
        // Passing null clears the cover, so the poster becomes null, and the new console gives a
        // new label.
        PhysicalProvider.ApplyCover(stored, null);
        service.Library.SaveManualGame(stored);
        Game edited = Assert.Single(service.Library.GetGames());
        Assert.Equal(("PS5 disc", null), (edited.PlatformLabel, edited.PosterUrl));

        service.Library.DeleteManualGame(edited.ExternalId);
        Assert.Empty(service.Library.GetGames());
    }

    [Fact]
    public async Task An_unknown_title_finds_no_cover()
    {
        // An unmatched title gives an empty list rather than an error.
        Assert.Empty(await PhysicalProvider.FindCoversAsync("no such game", "PC", CancellationToken.None));
    }
}
