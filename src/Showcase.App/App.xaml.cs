using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Showcase.Core.Storage;
using Showcase.Core.Sync;

namespace Showcase.App;

public partial class App : Application
{
    /// <summary>The one sync service for the whole app, so the Settings and Library pages share its state.</summary>
    public static SyncService Service { get; } = new(
        webToken: SteamWebSession.GetTokenAsync,
        epicWebCode: EpicWebSession.GetAuthorizationCodeAsync,
        psnWebCode: PsnWebSession.GetAuthorizationCodeAsync,
        xboxWebCode: XboxWebSession.GetAuthorizationCodeAsync,
        nintendoPage: NintendoWebSession.ReadHistoryPageAsync);

    private static readonly System.Diagnostics.Stopwatch SplashShown = new();
    private static readonly TimeSpan SplashMinimum = TimeSpan.FromSeconds(1.2);
    private static SplashScreen? _splash;

    protected override void OnStartup(StartupEventArgs e)
    {
        _splash = new SplashScreen("Assets/splash.png");
        // With autoClose off, the splash stays up until CloseSplashAsync closes it.
        _splash.Show(autoClose: false, topMost: true);
        SplashShown.Start();
        DispatcherUnhandledException += OnUnhandledException;
        ApplyTheme(SavedTheme);
        base.OnStartup(e);
    }

    /// <summary>
    /// Closes the splash once the shop is populated, but never sooner than a beat after it
    /// appeared, so a fast start does not flash it.
    /// </summary>
    public static async Task CloseSplashAsync()
    {
        // Clearing the field before the await means a second call returns at once and the splash
        // closes only once.
        if (_splash is not { } splash) return;
        _splash = null;
        // For example, a start of 0.5 s waits 0.7 s more, while a start of 2 s closes at once.
        var remaining = SplashMinimum - SplashShown.Elapsed;
        if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
        splash.Close(TimeSpan.FromMilliseconds(300));
        // Bring the main window to the front once the topmost splash is gone.
        Current.MainWindow?.Activate();
    }

    /// <summary>The remembered theme: follow the OS (the default) or stay light or dark.</summary>
    public static AppTheme SavedTheme =>
        Enum.TryParse<AppTheme>(Service.Settings.Load().Theme, ignoreCase: true, out var theme) ? theme : AppTheme.System;

    /// <summary>Applies and remembers the theme chosen in Settings.</summary>
    public static void SetTheme(AppTheme theme)
    {
        ApplyTheme(theme);
        // Stored in lower case; SavedTheme parses ignoring case, and any unknown value falls back
        // to System.
        Service.Settings.Update(s => s.Theme = theme.ToString().ToLowerInvariant());
    }

    // Showcase never draws its own surfaces (no AllowsTransparency anywhere), so these are the
    // whole theme - chrome, native widgets and all. No app theme beats the OS, in any direction:
    // a Dark chosen under a light Windows leaves chrome and alert dialogs light again.
    private static void ApplyTheme(AppTheme theme) =>
        Current.ThemeMode = theme switch
        {
            AppTheme.Light => ThemeMode.Light,
            AppTheme.Dark => ThemeMode.Dark,
            _ => ThemeMode.System,
        };

    // A safety net so an unexpected exception shows a message instead of silently killing the app.
    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(e.Exception.Message, "Showcase", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the app running after the message is shown.
        e.Handled = true;
    }
}

/// <summary>
/// System comes first, so it is the default value of an unset AppTheme.
/// </summary>
public enum AppTheme { System, Light, Dark }
