using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Showcase.App;

/// <summary>
/// The window a page asked to open, such as a sign-in popup. It uses the shared WebView2
/// environment, so its cookies are the same ones the main window reads.
/// </summary>
public partial class WebPopupWindow : Window
{
    public WebPopupWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the popup and hands its browser to WebView2 as the requested new window.
    /// </summary>
    public static async Task OpenAsync(Window? owner, CoreWebView2NewWindowRequestedEventArgs args)
    {
        using CoreWebView2Deferral deferral = args.GetDeferral();

        // The deferral taken above keeps the request pending across the awaits; it completes on
        // return, after NewWindow is set.
        var popup = new WebPopupWindow { Owner = owner };
        if (args.WindowFeatures.HasSize)
        {
            // Requested sizes are floored at 400 by 500, so a 300 by 200 request opens at 400 by
            // 500. Without a size, the XAML 520 by 680 stays.
            popup.Width = Math.Max(400u, args.WindowFeatures.Width);
            popup.Height = Math.Max(500u, args.WindowFeatures.Height);
        }
        popup.Show();

        CoreWebView2Environment? environment = await WebViewEnvironment.GetAsync();
        await popup.Browser.EnsureCoreWebView2Async(environment);
        CoreWebView2 web = popup.Browser.CoreWebView2;

        web.WindowCloseRequested += (_, _) => popup.Close();
        web.DocumentTitleChanged += (_, _) =>
            popup.Title = string.IsNullOrWhiteSpace(web.DocumentTitle) ? "Sign in" : web.DocumentTitle;

        // Handing over this view makes the page's own window.open() return a real window
        // with a real opener, so the popup can post its result back and close itself.
        args.NewWindow = web;
        args.Handled = true;
    }
}
