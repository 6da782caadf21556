/*
 * Checks how GameStack.Build groups copies of one game across platforms and how LibraryStats.From
 * tallies a library. The G helper builds in-memory Game records, so no service or storage is
 * involved. Titles that differ only in case, punctuation or a trademark sign fall into one stack,
 * while a title with an extra numeral stays apart.
 */
using Showcase.Core.Models;

namespace Showcase.Tests;

public class ModelTests
{
    /// <summary>
    /// Builds a Game whose ExternalId is platform plus title, so each (platform, title) pair gets
    /// its own id. Achievement counts stay null unless they are given.
    /// </summary>
    private static Game G(string platform, string title, string? console = null, int? unlocked = null, int? total = null, bool hidden = false) =>
        new() { Platform = platform, ExternalId = platform + title, Title = title, Console = console, AchievementsUnlocked = unlocked, AchievementsTotal = total, IsHidden = hidden };

    [Fact]
    public void Copies_of_one_title_share_a_row_led_by_the_best_ranked_platform()
    {
        var stacks = GameStack.Build([
            G(Platforms.Gog, "The Witcher® 3: Wild Hunt", hidden: true),
            G(Platforms.Steam, "the witcher 3 - wild hunt"),
            G(Platforms.Physical, "Mario Kart 8", "Nintendo 3DS"),
            G(Platforms.Epic, "Control"),
            G(Platforms.Psn, "Control Ⅱ"),
        ]);

        // Five copies give four stacks: the two spellings of the first title merge, and the title
        // with a trailing Roman numeral stays apart from its shorter namesake.
        Assert.Equal(4, stacks.Count);
        GameStack witcher = stacks.Single(s => s.Copies.Count == 2);
        // Steam, not the first-listed GOG copy, becomes Primary, so input order does not pick the
        // leader.
        Assert.Equal(Platforms.Steam, witcher.Primary.Platform);
        Assert.Equal("the witcher 3 - wild hunt", witcher.Title);
        // OnPlatform takes a plain family name and also matches copies that are not the primary
        // one.
        Assert.True(witcher.OnPlatform("GOG"));
        Assert.False(witcher.IsHidden);
        Assert.False(witcher.HasPhysicalCopy);
        Assert.Equal("the witcher 3 - wild hunt", GameStack.ShortestTitle(witcher.Copies));
        GameStack mario = stacks.Single(s => s.Title == "Mario Kart 8");
        // A physical copy for a Nintendo console counts as on the Nintendo family and also sets
        // HasPhysicalCopy.
        Assert.True(mario.OnPlatform("Nintendo"));
        Assert.True(mario.HasPhysicalCopy);
    }

    [Fact]
    public void A_stack_is_hidden_only_when_every_copy_is()
    {
        // The titles differ only in case, so they form one stack, and it is hidden because both
        // copies are hidden.
        var stack = Assert.Single(GameStack.Build([G(Platforms.Steam, "Hades", hidden: true), G(Platforms.Gog, "HADES", hidden: true)]));
        Assert.True(stack.IsHidden);
    }

    [Fact]
    public void Stats_count_per_family_and_the_started_and_perfect_games()
    {
        var stats = LibraryStats.From([
            G(Platforms.Physical, "Zelda", "Nintendo 3DS"),
            G(Platforms.Nintendo, "Metroid"),
            G(Platforms.Xbox, "Halo", unlocked: 10, total: 10),
            G(Platforms.Psn, "Astro", unlocked: 2, total: 40),
            G(Platforms.Steam, "Portal", unlocked: 0, total: 5),
        ]);

        Assert.Equal(5, stats.TotalCopies);
        // The physical 3DS copy is folded into the Nintendo family, giving 2, and Physical gets no
        // row of its own.
        Assert.Equal(2, stats.PerPlatform.Single(p => p.Platform == Platforms.Nintendo).Count);
        Assert.DoesNotContain(stats.PerPlatform, p => p.Platform == Platforms.Physical);
        // Started leaves out the copy with 0 of 5 unlocked, and the two started copies come out in
        // the reverse of their input order.
        Assert.Equal(["Astro", "Halo"], stats.Achievements.Started.Select(g => g.Title));
        // Unlocked sums the unlocks over all copies: 10 + 2 + 0 = 12. Perfect counts only the
        // 10-of-10 copy.
        Assert.Equal(12, stats.Achievements.Unlocked);
        Assert.Equal(1, stats.Achievements.Perfect);
    }
}
