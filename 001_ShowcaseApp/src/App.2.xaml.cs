namespace Showcase.App;

/// <summary>
/// System comes first, so it is the default value of an unset AppTheme.
/// </summary>
public enum AppTheme { System, Light, Dark }
