using System.Windows;
using System.Windows.Controls;
using Showcase.Core.Storage;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Showcase.App;

public partial class WebLoginWindow : Window
{
    private readonly string _startUrl;
    private readonly Func<Uri, bool>? _isResultRedirect;
    private readonly Func<CoreWebView2, Task<string?>>? _readResultFromPage;

    /// <summary>The redirect URL on a successful login.</summary>
    public Uri? ResultUri { get; private set; }

    /// <summary>A redirect-free result read off the loaded page.</summary>
    public string? Result { get; private set; }

    /// <summary>
    /// Each public constructor sets exactly one result mode; the other callback stays null.
    /// </summary>
    public WebLoginWindow(string title, string instructions, string url, Func<Uri, bool> isRedirect)
        : this(title, instructions, url)
    {
        _isResultRedirect = isRedirect;
    }

    public WebLoginWindow(string title, string instructions, string url, Func<CoreWebView2, Task<string?>> probe)
        : this(title, instructions, url)
    {
        _readResultFromPage = probe;
    }

    private WebLoginWindow(string title, string instructions, string url)
    {
        InitializeComponent();
        Title = title;
        HintText.Text = instructions;
        _startUrl = url;

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var environment = await WebViewEnvironment.GetAsync();
            await Browser.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this, "The Microsoft Edge WebView2 Runtime is required for signing in.\nInstall it from https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                "Showcase", MessageBoxButton.OK, MessageBoxImage.Error);
            // Setting DialogResult closes a window shown with ShowDialog and returns false to the
            // caller.
            DialogResult = false;
            return;
        }

        var core = Browser.CoreWebView2;

        if (_isResultRedirect != null)
        {
            // Finish on the redirect that carries the result and cancel it: only the URL is needed.
            core.NavigationStarting += (_, e) => FinishIfResult(e.Uri, () => e.Cancel = true);
            // Custom-scheme redirects arrive as external URI launches rather than navigations, so
            // both events are checked.
            core.LaunchingExternalUriScheme += (_, e) => FinishIfResult(e.Uri, () => e.Cancel = true);
        }

        if (_readResultFromPage != null)
        {
            // Redirect-free flow: read the result off the page once a navigation has completed.
            core.NavigationCompleted += OnNavigationCompleted;
        }

        // Pages that open new windows are handed to WebPopupWindow with this window as owner.
        core.NewWindowRequested += async (_, args) => await WebPopupWindow.OpenAsync(this, args);
        core.Navigate(_startUrl);
    }

    private void FinishIfResult(string? candidate, Action cancelNavigation)
    {
        // Unparseable or non-matching URLs leave the navigation untouched.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || !_isResultRedirect!(uri)) return;
        // Cancelled before closing, so the redirect target is never loaded.
        cancelNavigation();
        ResultUri = uri;
        DialogResult = true;
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Failed loads and events after closing are ignored; the read runs again on the next
        // completed navigation.
        if (!e.IsSuccess || !IsLoaded) return;

        string? result;
        try
        {
            result = await _readResultFromPage!(Browser.CoreWebView2);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // An aborted load, or the window closed mid-read.
            return;
        }

        // IsLoaded is checked again because the window can close during the read; null means keep
        // waiting.
        if (result == null || !IsLoaded) return;

        Result = result;
        DialogResult = true;
    }
}

/// <summary>Shared WebView2 configuration for Showcase UI and OAuth surfaces.</summary>
public static class WebViewEnvironment
{
    private static Task<CoreWebView2Environment>? _environment;

    /// <summary>
    /// One environment shared by every WebView2 in the app; a faulted or cancelled creation is retried on
    /// the next call.
    /// </summary>
    public static Task<CoreWebView2Environment> GetAsync()
    {
        if (_environment is { IsFaulted: true } or { IsCanceled: true })
            _environment = null;
        // A null browser folder makes WebView2 use the installed runtime.
        return _environment ??= CoreWebView2Environment.CreateAsync(
            null, AppPaths.WebViewDataDirectory);
    }
}
