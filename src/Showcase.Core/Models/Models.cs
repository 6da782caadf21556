namespace Showcase.Core.Models;

/// <summary>
/// A platform FAMILY — Steam vs GOG vs Nintendo vs ... — for the display filter.
/// A physical copy is sorted into the family of its console, so a 3DS cartridge
/// belongs to the Nintendo family. Order here is the order the filter lists them in.
/// </summary>
public static class Platforms
{
    public const string Steam = "steam";
    public const string Gog = "gog";
    public const string Epic = "epic";
    public const string Psn = "psn";
    public const string Xbox = "xbox";
    public const string Nintendo = "nintendo";
    public const string Physical = "physical";
    public const string Other = "other";

    /// <summary>
    /// Physical is left out on purpose: a physical copy is filtered under its console's family, so
    /// Rank puts "physical" last with the unknown families.
    /// </summary>
    public static readonly IReadOnlyList<string> Families =
        [Steam, Gog, Epic, Psn, Xbox, Nintendo, Other];

    /// <summary>Position in the canonical order; unknown families sort last.</summary>
    public static int Rank(string family)
    {
        for (int i = 0; i < Families.Count; i++)
        {
            // This comparison is ordinal and case-sensitive, so "Steam" ranks as unknown while
            // "steam" ranks first.
            if (Families[i] == family) return i;
        }
        // Unknown families get int.MaxValue. Compare ranks with CompareTo, because subtracting one
        // rank from another can overflow.
        return int.MaxValue;
    }

    /// <summary>Which family a physical-copy console belongs to.</summary>
    public static string ForConsole(string? console)
    {
        // A null, empty or whitespace-only console falls into Other.
        string c = console?.Trim() ?? "";
        if (c == "") return Other;

        // "PS Vita" and "PSP" must match exactly, case included, unlike the prefix checks. The
        // same goes for "Wii", "GameCube", "SNES" and "NES".
        if (c.StartsWith("PlayStation", StringComparison.OrdinalIgnoreCase)
            || c == "PS Vita" || c == "PSP") return Psn;
        if (c.StartsWith("Xbox", StringComparison.OrdinalIgnoreCase)) return Xbox;
        if (c.StartsWith("Nintendo", StringComparison.OrdinalIgnoreCase)
            || c.StartsWith("Game Boy", StringComparison.OrdinalIgnoreCase)
            || c is "Wii" or "Wii U" or "GameCube" or "SNES" or "NES") return Nintendo;
        return Other;
    }

    /// <summary>How a family name is written on screen.</summary>
    public static string DisplayName(string platform) => platform switch
    {
        Physical => "Physical",
        Other => "Other",
        Nintendo => "Nintendo",
        Xbox => "Xbox",
        Steam => "Steam",
        Gog => "GOG",
        Epic => "Epic",
        Psn => "PlayStation",
        _ => platform,
    };
}

/// <summary>
/// Platform and ExternalId are fixed at creation. Title and the other details can be updated
/// afterwards.
/// </summary>
public sealed class Game
{
    /// <summary>Which launcher/platform this title comes from (<see cref="Platforms"/>).</summary>
    public required string Platform { get; init; }

    /// <summary>The platform's own id for the title (Steam appid, GOG product id, PSN TitleId...).</summary>
    public required string ExternalId { get; init; }

    public required string Title { get; set; }

    /// <summary>Image/box-art URL.</summary>
    public string? ImageUrl { get; set; }

    /// <summary>A portrait box-art URL, for platforms that have one; null otherwise.</summary>
    public string? PosterUrl { get; set; }

    /// <summary>Store/catalogue page URL when the platform exposes one (GOG's storefront, Valve's Steam page); null otherwise.</summary>
    public string? StoreUrl { get; set; }

    /// <summary>
    /// Comma-separated operating systems this game runs on, e.g. for GOG
    /// "Windows, Mac, Linux". Null for platforms that don't report it.
    /// </summary>
    public string? OperatingSystems { get; set; }

    /// <summary>Number of achievements unlocked, when known.</summary>
    public int? AchievementsUnlocked { get; set; }

    /// <summary>
    /// Null means unknown and 0 means the game has no set. Either way, HasAchievements is false and
    /// no achievement UI is shown.
    /// </summary>
    public int? AchievementsTotal { get; set; }

    /// <summary>Identifier of the client the game's progress was recorded with, if any.</summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// What owning a <c>physical</c> copy means, free-text ("Nintendo 3DS
    /// cartridge", "Disc"). Null on every other platform, where
    /// <see cref="PlatformName"/> already says where the game lives.
    /// </summary>
    public string? Console { get; set; }

    /// <summary>True when this row is an owned COPY rather than a launcher's game.</summary>
    public bool IsPhysical => Platform == Platforms.Physical;

    /// <summary>
    /// The platform FAMILY this game belongs to, for filtering (<c>steam</c>,
    /// <c>nintendo</c>, ...). A physical copy's family is read off its console.
    /// </summary>
    public string Family => IsPhysical ? Platforms.ForConsole(Console) : Platform;

    /// <summary><see cref="Family"/> as wording: "Nintendo", "Steam", "Other".</summary>
    public string FamilyName => Platforms.DisplayName(Family);

    /// <summary>
    /// The platform as WORDING. A physical copy's <see cref="Platform"/> is just
    /// the <c>physical</c> sentinel; what the copy belongs to is <see cref="Console"/>.
    /// </summary>
    public string PlatformLabel => IsPhysical ? PhysicalLabel(Console) : PlatformName;

    /// <summary>
    /// A console name turned back into what the box says. The library keeps
    /// the official names "Nintendo 3DS" / "Game Boy Advance" for grouping, but a
    /// copy reads as "3DS cartridge" and "GBA cartridge". A console it doesn't
    /// recognise is shown as named.
    /// </summary>
    public static string PhysicalLabel(string? console)
    {
        // Names are matched exactly after trimming. For example, "Nintendo 3DS" becomes "3DS
        // cartridge", "PlayStation 4" becomes "PS4 disc" and "PC" becomes "PC copy".
        string? c = console?.Trim() switch
        {
            null or "" or "Other" => null,
            "Nintendo Switch" => "Switch",
            "Nintendo Switch 2" => "Switch 2",
            "Nintendo 3DS" => "3DS",
            "Nintendo DS" => "DS",
            "Nintendo 64" => "N64",
            "Game Boy Advance" => "GBA",
            "PlayStation 5" => "PS5",
            "PlayStation 4" => "PS4",
            "PlayStation 3" => "PS3",
            "PlayStation 2" => "PS2",
            "PlayStation" => "PS1",
            "Xbox Series X|S" => "Xbox Series",
            "Mega Drive / Genesis" => "Mega Drive",
            string other => other,
        };
        // A missing console, or one named "Other", gets a generic label with no media word.
        if (c is null) return "Physical copy";

        // These come on a cartridge or card; PC is a "copy" and everything else a disc.
        bool cartridge = c is
            "Switch" or "Switch 2" or "Game Boy" or "3DS" or "N64"
                       or "NES" or "GBA" or "DS" or "SNES" or "Mega Drive";
        return c + " " + (cartridge ? "cartridge" : c == "PC" ? "copy" : "disc");
    }

    public bool IsHidden { get; set; }

    /// <summary>
    /// True when the game has an achievement set, i.e. <see cref="AchievementsTotal"/>
    /// is known and nonzero. Games without one show no achievement UI at all.
    /// </summary>
    public bool HasAchievements => AchievementsTotal is > 0;

    /// <summary>
    /// True when every achievement in the set is unlocked.
    ///
    /// Uses &gt;= rather than == so the mark stays when the unlocked count runs
    /// past the total. HasAchievements guards the total being null or 0 — without
    /// it, a game with no achievements (0 of 0) would wear the mark too.
    /// </summary>
    public bool IsPerfect => HasAchievements && AchievementsUnlocked >= AchievementsTotal;

    /// <summary>Share of the set unlocked, in percent to one decimal; null without a set.</summary>
    public double? AchievementPercent => HasAchievements
        ? Math.Round(100.0 * AchievementsUnlocked.GetValueOrDefault() / AchievementsTotal!.Value, 1)
        : null;

    public bool SupportsWindows => HasOs("Windows");
    public bool SupportsMac => HasOs("Mac");
    public bool SupportsLinux => HasOs("Linux");

    private bool HasOs(string os)
    {
        string? v = OperatingSystems;
        if (v is null) return false;
        // TrimEntries lets the ", " separator from JoinOperatingSystems parse back. Entries must
        // equal the name as a whole, so "macOS" does not count as "Mac".
        foreach (string part in v.Split(',', StringSplitOptions.TrimEntries))
        {
            if (string.Equals(part, os, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Joins OS flags into the one comma-separated string the column stores;
    /// null when none is set.
    /// </summary>
    public static string? JoinOperatingSystems(bool windows, bool mac, bool linux)
    {
        var parts = new List<string>(3);
        if (windows) parts.Add("Windows");
        if (mac) parts.Add("Mac");
        if (linux) parts.Add("Linux");
        // For example, (true, false, true) gives "Windows, Linux". Returning null rather than ""
        // keeps a game with no flags set the same as one whose platform doesn't report operating
        // systems.
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    public DateTimeOffset FirstSeen { get; set; }

    /// <summary>Display name of the launcher this game belongs to.</summary>
    public string PlatformName => Platforms.DisplayName(Platform);

    public override string ToString() => $"[{PlatformName}] {Title} ({ExternalId})";
}
