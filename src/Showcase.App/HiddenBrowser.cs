using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Showcase.App;

/// <summary>
/// One off-screen window hosting a WebView2 in the shared environment, so the store sessions the
/// user signed in with can be read without showing a browser. Calls may come from any thread; the
/// browser is driven on the UI thread, one page at a time.
/// </summary>
public static class HiddenBrowser
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static WebView2? _view;

    /// <summary>True when both addresses have the same scheme, host and path.</summary>
    public static bool IsPage(string? url, string page) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? a) && Uri.TryCreate(page, UriKind.Absolute, out Uri? b)
        && a.Scheme == b.Scheme && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
        && a.AbsolutePath.TrimEnd('/') == b.AbsolutePath.TrimEnd('/');

    /// <summary>The text of the page loaded in <paramref name="web"/>.</summary>
    public static async Task<string> PageTextAsync(CoreWebView2 web) =>
        JsonSerializer.Deserialize<string>(await web.ExecuteScriptAsync("document.body ? document.body.innerText : ''")) ?? "";

    /// <summary>Loads a page and gives its final address and its text.</summary>
    public static Task<(string Url, string Text)> ReadPageAsync(string url, CancellationToken ct) => RunAsync(async web =>
    {
        await NavigateAsync(web, url, ct);
        return (web.Source, await PageTextAsync(web));
    }, ct);

    /// <summary>Loads a page, runs a script on it and gives the final address and the script's string result.</summary>
    public static Task<(string? FinalUrl, string? Result)> RunOnPageAsync(string url, string script, CancellationToken ct) => RunAsync(async web =>
    {
        await NavigateAsync(web, url, ct);
        return ((string?)web.Source, JsonSerializer.Deserialize<string?>(await web.ExecuteScriptAsync(script)));
    }, ct);

    /// <summary>Loads a page and gives the first navigation that <paramref name="isRedirect"/> matches, or null when the page settles elsewhere.</summary>
    public static Task<Uri?> CaptureRedirectAsync(string url, Func<Uri, bool> isRedirect, CancellationToken ct) => RunAsync(async web =>
    {
        var found = new TaskCompletionSource<Uri?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Check(string candidate, Action cancel)
        {
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri) || !isRedirect(uri)) return;
            // Only the address is wanted, so the redirect target is never loaded.
            cancel();
            found.TrySetResult(uri);
        }
        EventHandler<CoreWebView2NavigationStartingEventArgs> starting = (_, e) => Check(e.Uri, () => e.Cancel = true);
        // Custom-scheme redirects arrive as external launches rather than navigations.
        EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> launching = (_, e) => Check(e.Uri, () => e.Cancel = true);
        EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (_, _) => found.TrySetResult(null);
        web.NavigationStarting += starting;
        web.LaunchingExternalUriScheme += launching;
        web.NavigationCompleted += completed;
        try
        {
            using CancellationTokenRegistration _ = ct.Register(() => found.TrySetCanceled(ct));
            web.Navigate(url);
            return await found.Task;
        }
        finally
        {
            web.NavigationStarting -= starting;
            web.LaunchingExternalUriScheme -= launching;
            web.NavigationCompleted -= completed;
        }
    }, ct);

    /// <summary>Deletes the cookies of each site.</summary>
    public static Task DeleteCookiesAsync(params string[] urls) => RunAsync(async web =>
    {
        foreach (string url in urls)
            foreach (CoreWebView2Cookie cookie in await web.CookieManager.GetCookiesAsync(url))
                web.CookieManager.DeleteCookie(cookie);
        return true;
    }, CancellationToken.None);

    /// <summary>Clears everything the embedded browser keeps: cookies, storage, cache.</summary>
    public static Task ClearBrowsingDataAsync() => RunAsync(async web =>
    {
        await web.Profile.ClearBrowsingDataAsync();
        return true;
    }, CancellationToken.None);

    private static async Task NavigateAsync(CoreWebView2 web, string url, CancellationToken ct)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult();
        web.NavigationCompleted += OnCompleted;
        try
        {
            using CancellationTokenRegistration _ = ct.Register(() => done.TrySetCanceled(ct));
            web.Navigate(url);
            await done.Task;
        }
        finally
        {
            web.NavigationCompleted -= OnCompleted;
        }
    }

    // Runs on the UI thread, one caller at a time, creating the window on first use.
    private static async Task<T> RunAsync<T>(Func<CoreWebView2, Task<T>> work, CancellationToken ct)
    {
        return await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await Gate.WaitAsync(ct);
            try
            {
                if (_view is null)
                {
                    var view = new WebView2();
                    new Window
                    {
                        Content = view, Width = 800, Height = 600, Left = -32000, Top = -32000,
                        WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
                    }.Show();
                    await view.EnsureCoreWebView2Async(await WebViewEnvironment.GetAsync());
                    _view = view;
                }
                return await work(_view.CoreWebView2);
            }
            finally
            {
                Gate.Release();
            }
        }).Task.Unwrap();
    }
}
