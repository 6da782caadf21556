namespace Showcase.Core.Models;

/// <summary>How many games a platform family holds.</summary>
public sealed record PlatformCount(string Platform, int Count)
{
    /// <summary>The family as written on screen.</summary>
    public string Name => Platforms.DisplayName(Platform);
}

/// <summary>Achievement totals over the library.</summary>
public sealed record AchievementStats(IReadOnlyList<Game> Started, int Unlocked, int Perfect);

/// <summary>The numbers of the stats page and the brag card.</summary>
public sealed record LibraryStats(int TotalCopies, IReadOnlyList<PlatformCount> PerPlatform, AchievementStats Achievements)
{
    public static LibraryStats From(IEnumerable<Game> games)
    {
        List<Game> all = [.. games];
        List<Game> started = [.. all.Where(g => g.AchievementsUnlocked > 0).OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)];
        return new(
            all.Count,
            [.. all.GroupBy(g => g.Family).Select(f => new PlatformCount(f.Key, f.Count()))],
            new(started, started.Sum(g => g.AchievementsUnlocked!.Value), all.Count(g => g.IsPerfect)));
    }
}
