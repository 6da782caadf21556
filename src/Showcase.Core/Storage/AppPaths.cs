namespace Showcase.Core.Storage;

/// <summary>
/// Where Showcase keeps its files: one folder under LocalApplicationData. Read on every use, so a
/// process that changes that folder (on Linux through XDG_DATA_HOME) gets the new place.
/// </summary>
public static class AppPaths
{
    // The folder that holds the database, the settings and the browser profile.
    private static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Showcase");

    /// <summary>The SQLite library database.</summary>
    public static string DatabasePath => Path.Combine(DataDirectory, "library.db");

    /// <summary>The JSON settings file.</summary>
    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>The embedded browser's profile, so its sign-ins outlive the app.</summary>
    public static string WebViewDataDirectory => Path.Combine(DataDirectory, "WebView2");
}
