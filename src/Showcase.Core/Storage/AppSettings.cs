namespace Showcase.Core.Storage;

/// <summary>Everything Showcase remembers between runs, saved as one JSON file.</summary>
public sealed class AppSettings
{
    /// <summary>"system", "light" or "dark"; null until a theme is chosen.</summary>
    public string? Theme { get; set; }

    /// <summary>True when the stats page was the one showing at exit.</summary>
    public bool ShowStats { get; set; }

    /// <summary>True for the list layout, false for posters.</summary>
    public bool ListLayout { get; set; }

    public string? SteamApiKey { get; set; }
    public string? SteamId { get; set; }

    /// <summary>True when Steam is read through the embedded browser's sign-in instead of a key.</summary>
    public bool SteamWebSignIn { get; set; }

    /// <summary>True once a Nintendo sign-in finished in the embedded browser.</summary>
    public bool NintendoWebSignIn { get; set; }

    public string? XboxGamertag { get; set; }
    public string? XboxRefreshToken { get; set; }
    public string? XboxUserId { get; set; }

    public string? PsnOnlineId { get; set; }
    public string? PsnRefreshToken { get; set; }

    public string? EpicDisplayName { get; set; }
    public string? EpicRefreshToken { get; set; }
    public string? EpicAccountId { get; set; }

    public string? GogUsername { get; set; }
    public string? GogUserId { get; set; }
    public string? GogRefreshToken { get; set; }
}
