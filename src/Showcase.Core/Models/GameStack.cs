namespace Showcase.Core.Models;

/// <summary>
/// One row of the library: the copies of one game, wherever they are owned. Titles that differ
/// only in case, spacing, punctuation or ™/®/© marks are the same game.
/// </summary>
public sealed class GameStack
{
    private GameStack(IReadOnlyList<Game> copies) => Copies = copies;

    /// <summary>Every copy, best platform first.</summary>
    public IReadOnlyList<Game> Copies { get; }

    /// <summary>The copy that stands for the row: the first by its family's rank.</summary>
    public Game Primary => Copies[0];

    public string Title => Primary.Title;

    /// <summary>True when every copy is hidden.</summary>
    public bool IsHidden => Copies.All(c => c.IsHidden);

    public Game? PhysicalCopy => Copies.FirstOrDefault(c => c.IsPhysical);

    public bool HasPhysicalCopy => PhysicalCopy is not null;

    /// <summary>True when a copy belongs to the family shown under this display name, e.g. "Nintendo".</summary>
    public bool OnPlatform(string familyName) => Copies.Any(c => c.FamilyName == familyName);

    /// <summary>The shortest of the copies' titles, for status lines.</summary>
    public static string ShortestTitle(IEnumerable<Game> copies) => copies.MinBy(c => c.Title.Length)?.Title ?? "";

    /// <summary>One stack per game, copies ordered by family rank (ties keep their order).</summary>
    public static IReadOnlyList<GameStack> Build(IEnumerable<Game> games) =>
    [
        .. games.GroupBy(g => Key(g.Title))
            .Select(group => new GameStack([.. group.OrderBy(c => Platforms.Rank(c.Family))])),
    ];

    // Letters and numbers (Ⅱ too) only, lower-cased; a title with none keeps its own text as the key.
    private static string Key(string title)
    {
        string key = new([.. title.Where(c => char.IsLetter(c) || char.IsNumber(c)).Select(char.ToLowerInvariant)]);
        return key.Length > 0 ? key : title;
    }
}
