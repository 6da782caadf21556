namespace Showcase.Core.Models;

/// <summary>One screenshot, small and full size.</summary>
public sealed record Screenshot(string ThumbnailUrl, string FullUrl);

/// <summary>What a game's page shows for one copy; a copy whose store has none gets an empty one.</summary>
public sealed class GameProfile
{
    public IReadOnlyList<GameAchievement> Achievements { get; init; } = [];
    public IReadOnlyList<Screenshot> Screenshots { get; init; } = [];
    public IReadOnlyList<string> Genres { get; init; } = [];
    public string? ReleaseDate { get; init; }

    /// <summary>The developers, joined for display.</summary>
    public string? DeveloperText { get; init; }

    /// <summary>What the store could not give, e.g. achievements of a private profile.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    public int UnlockedCount => Achievements.Count(a => a.Unlocked);

    /// <summary>False only when achievements are unlocked and none of them carries a date.</summary>
    public bool HasUnlockDates => UnlockedCount == 0 || Achievements.Any(a => a.UnlockedAt is not null);
}
