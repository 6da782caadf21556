namespace Showcase.Core.Models;

/// <summary>
/// One achievement as a platform reports it, flattened for display — a
/// RetroAchievements entry or a PlayStation trophy. Immutable because these
/// are built once per sync and only ever read.
/// </summary>
public sealed record GameAchievement(
    string Name,
    string? Description,
    string? IconUrl,
    string? LockedIconUrl,
    bool Unlocked,
    DateTimeOffset? UnlockedAt,
    double? GlobalPercent,
    bool Hidden,
    string? Tier = null)
{
    /// <summary>True when the platform grades unlocks into tiers (PlayStation's bronze/silver/gold/platinum).</summary>
    public bool HasTier => Tier is not null;

    /// <summary>
    /// The description to show. A hidden achievement that is still locked
    /// reads "Hidden achievement" instead of its description.
    /// </summary>
    public string DisplayDescription =>
        Hidden && !Unlocked ? "Hidden achievement" : Description ?? "";

    /// <summary>
    /// The icon to show: the locked image (<see cref="LockedIconUrl"/>) while
    /// locked, falling back to the colour art when no locked icon is reported.
    /// </summary>
    public string? DisplayIcon => Unlocked ? IconUrl : LockedIconUrl ?? IconUrl;

    /// <summary>
    /// True when fewer than 10% of all players have earned it; false when no
    /// global unlock rate is reported.
    /// </summary>
    public bool IsRare => GlobalPercent is < 10.0;

    /// <summary>
    /// The global unlock rate for display, e.g. "0.8% of players". Null (not
    /// "0%") when the platform didn't report one.
    /// </summary>
    public string? RarityText => GlobalPercent is double p
        ? $"{p:0.#}% of players"
        : null;
}
