/*
 * Collects a login code that the user copies out of their default browser and pastes back. Each
 * factory method fills the window with one store's instructions, login address, error text and
 * parser. When the window has loaded, it opens that address, and every edit to the text box runs
 * the parser. OK is enabled only while the parser yields a code, so after OK the caller finds the
 * parsed code in Code.
 */
using System.Windows;
using System.Windows.Controls;
using Showcase.Core.Epic;
using Showcase.Core.Gog;
using Showcase.Core.Psn;
using Showcase.Core.Xbox;

namespace Showcase.App;

/// <summary>
/// Shared by the stores whose sign-in runs in the default browser: open their login page there, then paste back what it shows.
/// </summary>
public partial class PasteLoginWindow : Window
{
    private readonly string _loginUrl;
    /// <summary>
    /// Turns the pasted text into a code, or into null when it holds none. It runs on every edit,
    /// so it sees partial as well as complete pastes.
    /// </summary>
    private readonly Func<string, string?> _extractCode;
    private readonly string _invalidMessage;

    /// <summary>
    /// Reassigned on each edit, so it always matches the current text; a null value keeps OK
    /// disabled.
    /// </summary>
    public string? Code { get; private set; }

    private PasteLoginWindow(string title, string step1, string step2, string invalidMessage, string loginUrl, Func<string, string?> extractCode)
    {
        InitializeComponent();
        Title = title;
        Step1.Text = step1;
        Step2.Text = step2;
        _invalidMessage = invalidMessage;

        _loginUrl = loginUrl;
        _extractCode = extractCode;

        // On Loaded rather than here, so a failure to launch the browser shows up against a window that is already on screen.
        Loaded += (_, _) =>
        {
            GameActions.Open(_loginUrl);
            InputBox.Focus();
        };
    }

    /// <summary>
    /// Only trimmed text that begins with http, in any letter case, reaches the parser; a pasted
    /// fragment without the address scheme yields null.
    /// </summary>
    public static PasteLoginWindow ForGog() => new(
        title: "Log in to GOG with your browser",
        step1: "Log in to GOG in the browser tab that just opened. Any method works, including Google, Steam, Discord and Xbox.",
        step2: "You'll end up on a mostly blank page whose address starts with embed.gog.com/on_login_success. Copy that whole address from the address bar and paste it here:",
        invalidMessage: "That doesn't contain a login code yet. Copy the address of the page you land on after logging in.",
        loginUrl: GogAuth.LoginUrl,
        extractCode: text => text.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase) ? GogAuth.ExtractCode(text) : null);

    public static PasteLoginWindow ForEpic() => new(
        title: "Sign in to Epic Games with your browser",
        step1: "Sign in to Epic Games in the browser tab that just opened. Any method works.",
        step2: "Afterwards the tab shows a short piece of text starting with {\"warning\": … }. Select all of it (Ctrl+A), copy it and paste it here. It contains a one-time login code; don't share it with anyone else.",
        invalidMessage: "No login code found yet. If the page shows \"authorizationCode\": null, sign in first, then reload the page.",
        loginUrl: EpicAuth.LoginUrl,
        extractCode: EpicAuth.ExtractCode);

    public static PasteLoginWindow ForPsn() => new(
        title: "Sign in to PlayStation with your browser",
        step1: "Sign in at playstation.com in the browser tab that just opened (top-right: Sign In).",
        step2:
            "Then, in the same browser, open https://ca.account.sony.com/api/v1/ssocookie — it shows a short text starting with {\"npsso\": … }. Copy all of it and paste it here. It's a sign-in token; don't share it with anyone else.",
        invalidMessage:
            "No NPSSO token found yet. If the page says \"Invalid login\", sign in at playstation.com first, then reload it.",
        loginUrl: "https://www.playstation.com/",
        extractCode: PsnAuth.ExtractNpsso);

    /// <summary>
    /// The pasted text must parse as an absolute URI, and the code is then read from that redirect
    /// address; anything else gives null.
    /// </summary>
    public static PasteLoginWindow ForXbox() => new(
        title: "Sign in to Xbox with your browser",
        step1: "Sign in with your Microsoft account in the browser tab that just opened.",
        step2: "You'll end up on a blank page whose address starts with login.live.com/oauth20_desktop.srf?code=. Copy that whole address from the address bar and paste it here (it works once, within a few minutes):",
        invalidMessage: "That doesn't contain a sign-in code yet. Copy the address of the blank page you land on after signing in.",
        loginUrl: XboxAuth.AuthorizeUrl,
        extractCode: text => Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri? redirect) ? XboxAuth.CodeFromRedirect(redirect) : null);

    /// <summary>
    /// Reparses the whole box on each change. The error shows only when the box has non-blank text
    /// that gives no code, so an empty or whitespace-only box such as "   " (trimmed length 0)
    /// keeps it collapsed.
    /// </summary>
    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Code = _extractCode(InputBox.Text);
        OkButton.IsEnabled = Code != null;
        ErrorText.Text = _invalidMessage;
        ErrorText.Visibility = InputBox.Text.Trim().Length > 0 && Code == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lets the user open the login page again without closing the dialog.
    /// </summary>
    private void Reopen_Click(object sender, RoutedEventArgs e) => GameActions.Open(_loginUrl);

    /// <summary>
    /// Setting DialogResult closes the dialog. The button is only enabled while Code is non-null,
    /// so Code already holds the parsed value here.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
