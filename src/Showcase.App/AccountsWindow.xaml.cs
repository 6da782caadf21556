/*
 * Lets the person connect or disconnect each game store's account and records whether anything
 * changed that calls for a re-sync. The constructor reads saved settings from the SyncService,
 * fills the Steam key and ID fields, and refreshes every store's status row. Each sign-in opens an
 * embedded WebLoginWindow, or a paste dialog as a fallback, turns its result into a code and runs
 * it through CompleteLoginAsync. Sign-outs go through SignOutAsync. Steam and Nintendo sign-in
 * state lives in settings flags, while Xbox, PlayStation, Epic and GOG read IsLoggedIn from their
 * auth objects. The caller reads AccountsChanged after the dialog closes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using Showcase.Core.Sync;

namespace Showcase.App;

/// <summary>
/// Manage the accounts Showcase syncs: Steam (web sign-in, or an account ID
/// plus Web API key), GOG, Epic Games, the PlayStation Network, Xbox and
/// Nintendo.
/// </summary>
public partial class AccountsWindow : Window
{
    /// <summary>
    /// Supplies both the settings store and the per-store auth objects; every status refresh reads
    /// through it again, so labels reflect what is stored at that moment.
    /// </summary>
    private readonly SyncService _service;

    /// <summary>True if anything changed that needs a re-sync.</summary>
    public bool AccountsChanged { get; private set; }

    public AccountsWindow(SyncService service)
    {
        InitializeComponent();
        _service = service;

        var s = service.Settings.Load();
        // Unset values become "" so that Save_Click, which compares the trimmed boxes against the
        // stored value or "", sees no change when nothing was typed.
        SteamKeyBox.Password = s.SteamApiKey ?? "";
        SteamIdBox.Text = s.SteamId ?? "";
        // The expander starts open only when an API key is already saved, so a person who signs in
        // on the web sees it collapsed.
        SteamKeyExpander.IsExpanded = !string.IsNullOrEmpty(s.SteamApiKey);
        UpdateSteamStatus();

        UpdateGogStatus();
        UpdateEpicStatus();
        UpdatePsnStatus();
        UpdateXboxStatus();
        UpdateNintendoStatus();
    }

    // ---- Shared by the per-store login tabs -------------------------------

    /// <summary>Drives one store's status dot + labels from "is it signed in".</summary>
    private static void ShowStatus(
        System.Windows.Controls.TextBlock text,
        System.Windows.Controls.Button signIn,
        System.Windows.Controls.Button signOut,
        FrameworkElement dot,
        bool signedIn,
        string signedInText,
        string signInLabel,
        string notSignedInText = "Not signed in",
        string againLabel = "Sign in again…")
    {
        // One signedIn flag drives all four controls, so they cannot disagree; the sign-in button
        // stays enabled when signed in and is relabelled for signing in again.
        text.Text = signedIn ? signedInText : notSignedInText;
        signIn.Content = signedIn ? againLabel : signInLabel;
        signOut.IsEnabled = signedIn;
        dot.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Runs one store's sign-in: disables the window, maps the expected
    /// failures to a message box, and always refreshes the store's status.</summary>
    private async Task CompleteLoginAsync(
        string store, Func<Task> login, Action updateStatus)
    {
        // Disabling the window blocks other clicks in it while the login awaits, because the
        // CancellationToken.None passed by callers gives no way to stop it early.
        IsEnabled = false;
        try
        {
            // Only the exception types in the filter become a message box; any other propagates to
            // the calling handler, after the finally has still run.
            await login();
            // Set only when login returned without throwing, so a failed attempt never flags a
            // re-sync.
            AccountsChanged = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or LibrarySyncException
            or InvalidOperationException or System.Text.Json.JsonException
            or TaskCanceledException)
        {
            MessageBox.Show(this, $"{store} sign-in failed: {ex.Message}", store, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Re-enabling and refreshing in finally means the window is usable again, and the
            // status is correct, after success, a handled failure or an unhandled one.
            IsEnabled = true;
            updateStatus();
        }
    }

    /// <summary>Forgets the stored login, then clears the store's embedded-browser
    /// data.</summary>
    private static async Task SignOutAsync(
        Action forget, Func<Task> browserSignOut, Action updateStatus)
    {
        // The stored login is dropped first and synchronously, so it is gone even if clearing the
        // browser data later throws.
        forget();
        try { await browserSignOut(); }
        finally { updateStatus(); }   // status is truthful even if the clear throws
    }

    /// <summary>Opens the paste fallback for a pages-may-change browser route;
    /// null when the person cancels.</summary>
    private string? AskPastedCode(PasteLoginWindow paste)
    {
        paste.Owner = this;
        // ShowDialog returns a bool?, so a closed window (false or null) counts the same as
        // Cancel.
        return paste.ShowDialog() == true ? paste.Code : null;
    }

    /// <summary>
    /// Nintendo's status comes from a settings flag rather than an auth object.
    /// </summary>
    private void UpdateNintendoStatus() => ShowStatus(
        NintendoStatusText, NintendoSignInButton, NintendoSignOutButton, NintendoDot,
        _service.Settings.Load().NintendoWebSignIn,
        signedInText: "Signed in",
        signInLabel: "Sign in to Nintendo…");

    private void NintendoSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Detecting the finished sign-in is left to the probe from NintendoWebSession; the window
        // then closes with a true result.
        var win = new WebLoginWindow(
            title: "Sign in to Nintendo",
            instructions: "Sign in with your Nintendo Account. Showcase never sees your password; "
                          + "this window closes by itself once you're in.",
            url: NintendoWebSession.HistoryUrl,
            probe: NintendoWebSession.CreateLoginProbe())
        { Owner = this, Width = 1000, Height = 800 };
        // Any result other than true leaves settings untouched.
        if (win.ShowDialog() != true) return;
        // Only a flag is saved here; no code or token is taken from the window.
        _service.Settings.Update(s => s.NintendoWebSignIn = true);
        AccountsChanged = true;
        UpdateNintendoStatus();
    }

    /// <summary>
    /// Clearing the flag is the forget step, so the status goes to not signed in before the browser
    /// data is cleared.
    /// </summary>
    private async void NintendoSignOut_Click(object sender, RoutedEventArgs e) => await SignOutAsync(
        () => _service.Settings.Update(s => s.NintendoWebSignIn = false),
        NintendoWebSession.SignOutAsync, UpdateNintendoStatus);

    /// <summary>
    /// The label shows the saved gamertag and falls back to "Xbox user" when none is stored.
    /// </summary>
    private void UpdateXboxStatus() => ShowStatus(
        XboxStatusText, XboxSignInButton, XboxSignOutButton, XboxDot,
        _service.XboxAuth.IsLoggedIn,
        "Signed in as " + (_service.Settings.Load().XboxGamertag ?? "Xbox user"),
        "Sign in to Xbox…");

    private async void XboxSignIn_Click(object sender, RoutedEventArgs e)
    {
        // isRedirect decides which navigation ends the dialog, and ResultUri carries that URI
        // back.
        var win = new WebLoginWindow(
            title: "Sign in to Xbox",
            instructions: "Sign in with your Microsoft account. Showcase never sees your password; "
                          + "this window closes by itself once you're in.",
            url: Showcase.Core.Xbox.XboxAuth.AuthorizeUrl,
            isRedirect: Showcase.Core.Xbox.XboxAuth.IsRedirect)
        { Owner = this };
        // A true result with no URI is ignored without a message.
        if (win.ShowDialog() != true || win.ResultUri is null) return;
        var code = Showcase.Core.Xbox.XboxAuth.CodeFromRedirect(win.ResultUri);
        // A null code means the redirect arrived without one, so the person is told to try again
        // instead of the login being attempted.
        if (code is not null) await CompleteXboxLoginAsync(code);
        else MessageBox.Show(this, "Microsoft didn't complete the sign-in. Please try again.", "Xbox");
    }

    /// <summary>The fallback for pages that may have changed since the build that
    /// worked: sign in in a real browser, paste the code in.</summary>
    private async void XboxBrowserLogin_Click(object sender, RoutedEventArgs e)
    {
        // The pasted code goes through the same CompleteXboxLoginAsync as the embedded route, so
        // both paths get the same error handling and status refresh.
        var code = AskPastedCode(PasteLoginWindow.ForXbox());
        if (code is not null) await CompleteXboxLoginAsync(code);
    }

    private Task CompleteXboxLoginAsync(string code) => CompleteLoginAsync(
        "Xbox", () => _service.XboxAuth.LoginWithCodeAsync(code, CancellationToken.None), UpdateXboxStatus);

    private async void XboxSignOut_Click(object sender, RoutedEventArgs e) => await SignOutAsync(
        _service.XboxAuth.Logout, XboxWebSession.SignOutAsync, UpdateXboxStatus);

    private void UpdatePsnStatus() => ShowStatus(
        PsnStatusText, PsnSignInButton, PsnSignOutButton, PsnDot,
        _service.PsnAuth.IsLoggedIn,
        "Signed in as " + (_service.Settings.Load().PsnOnlineId ?? "PlayStation user"),
        "Sign in to PlayStation…");

    private async void PsnSignIn_Click(object sender, RoutedEventArgs e)
    {
        var win = new WebLoginWindow(
            title: "Sign in to PlayStation Network",
            instructions: "Sign in on Sony's page. Showcase never sees your password; "
                          + "this window closes by itself once you're in.",
            url: Showcase.Core.Psn.PsnAuth.AuthorizeUrl,
            isRedirect: Showcase.Core.Psn.PsnAuth.IsRedirect)
        { Owner = this };
        if (win.ShowDialog() != true || win.ResultUri is null) return;
        var code = Showcase.Core.Psn.PsnAuth.CodeFromRedirect(win.ResultUri);
        // PlayStation has no shared completion helper because its two routes call different auth
        // methods.
        if (code is not null) await CompleteLoginAsync(
            "PlayStation", () => _service.PsnAuth.LoginWithCodeAsync(code, CancellationToken.None), UpdatePsnStatus);
        else MessageBox.Show(this, "Sony didn't complete the sign-in. Please try again.", "PlayStation");
    }

    /// <summary>The fallback for pages that may have changed since the build that
    /// worked: sign in in a real browser, paste the NPSSO cookie.</summary>
    private async void PsnBrowserLogin_Click(object sender, RoutedEventArgs e)
    {
        var code = AskPastedCode(PasteLoginWindow.ForPsn());
        if (code is not null) await CompleteLoginAsync(
            "PlayStation", () => _service.PsnAuth.LoginWithNpssoAsync(code, CancellationToken.None), UpdatePsnStatus);
    }

    private async void PsnSignOut_Click(object sender, RoutedEventArgs e) => await SignOutAsync(
        _service.PsnAuth.Logout, PsnWebSession.SignOutAsync, UpdatePsnStatus);

    private void UpdateEpicStatus() => ShowStatus(
        EpicStatusText, EpicSignInButton, EpicSignOutButton, EpicDot,
        _service.EpicAuth.IsLoggedIn,
        "Signed in as " + (_service.Settings.Load().EpicDisplayName ?? "Epic user"),
        "Sign in to Epic…");

    private async void EpicSignIn_Click(object sender, RoutedEventArgs e)
    {
        const string authorize =
            "https://www.epicgames.com/id/api/redirect?clientId=<EPIC_CLIENT_ID>&responseType=code";
        // Epic uses a probe rather than a redirect test, so the result is read from Result, a
        // string, not from ResultUri.
        var win = new WebLoginWindow(
            title: "Sign in to Epic Games",
            instructions: "Sign in on Epic's page. Showcase never sees your password; "
                          + "this window closes by itself once you're in.",
            url: authorize,
            probe: EpicWebSession.CreateLoginProbe())
        { Owner = this };
        if (win.ShowDialog() != true || win.Result is null) return;
        // Whatever string the probe returned is passed on unchanged as the login code.
        await CompleteEpicLoginAsync(win.Result);
    }

    /// <summary>The fallback for pages that may have changed since the build that
    /// worked: sign in in a real browser, paste the code in.</summary>
    private async void EpicBrowserLogin_Click(object sender, RoutedEventArgs e)
    {
        var code = AskPastedCode(PasteLoginWindow.ForEpic());
        if (code is not null) await CompleteEpicLoginAsync(code);
    }

    private Task CompleteEpicLoginAsync(string code) => CompleteLoginAsync(
        "Epic Games", () => _service.EpicAuth.LoginWithCodeAsync(code, CancellationToken.None), UpdateEpicStatus);

    private async void EpicSignOut_Click(object sender, RoutedEventArgs e) => await SignOutAsync(
        _service.EpicAuth.Logout, EpicWebSession.SignOutAsync, UpdateEpicStatus);

    private void UpdateSteamStatus()
    {
        // Settings are loaded once here, so the flag and the SteamID in the label come from the
        // same snapshot.
        var s = _service.Settings.Load();
        ShowStatus(SteamStatusText, SteamSignInButton, SteamSignOutButton, SteamDot,
            s.SteamWebSignIn, "Signed in (SteamID " + s.SteamId + ")", "Sign in to Steam…");
    }

    private void SteamSignIn_Click(object sender, RoutedEventArgs e)
    {
        var win = new WebLoginWindow(
            title: "Sign in to Steam",
            instructions: "Sign in on Steam's page. Showcase never sees your password; "
                          + "this window closes by itself once you're in.",
            url: "https://store.steampowered.com/pointssummary/ajaxgetasyncconfig",
            probe: SteamWebSession.CreateLoginProbe())
        { Owner = this };
        if (win.ShowDialog() != true) return;
        // Parse turns the probe's result into a token; a null token ends the sign-in silently with
        // nothing saved.
        var token = Showcase.Core.Steam.SteamWebToken.Parse(win.Result);
        if (token is null) return;
        // The flag and the SteamID are written in one Update so they are saved together.
        _service.Settings.Update(s =>
        {
            s.SteamWebSignIn = true;
            s.SteamId = token.SteamId;
        });
        // Syncing the box matters for Save_Click: the box now equals the stored ID, so Save does
        // not count the ID as a change unless the person edits it.
        SteamIdBox.Text = token.SteamId;
        AccountsChanged = true;
        UpdateSteamStatus();
    }

    private async void SteamSignOut_Click(object sender, RoutedEventArgs e) => await SignOutAsync(
        () => _service.Settings.Update(s => s.SteamWebSignIn = false),
        SteamWebSession.SignOutAsync, UpdateSteamStatus);

    private void SteamDetect_Click(object sender, RoutedEventArgs e)
    {
        // Only the first local account is used, and only the text box is filled; nothing is stored
        // until Save.
        var account = Showcase.Core.Steam.SteamLocal.GetLocalAccounts().FirstOrDefault();
        if (account is null)
        {
            MessageBox.Show(this, "No account was found in the Steam client on this PC.", "Steam");
            return;
        }
        SteamIdBox.Text = account.SteamId;
        // The message shows the persona name, or the account name when the persona name is null.
        MessageBox.Show(this, $"Using {account.PersonaName ?? account.AccountName} ({account.SteamId}).", "Steam");
    }

    /// <summary>
    /// GOG's label prefers the username, then the user ID, then "GOG user", and overrides the
    /// defaults with "log in" wording.
    /// </summary>
    private void UpdateGogStatus() => ShowStatus(
        GogStatusText, GogLoginButton, GogLogoutButton, GogDot,
        _service.GogAuth.IsLoggedIn,
        "Logged in as " + (_service.Settings.Load().GogUsername
                           ?? _service.Settings.Load().GogUserId ?? "GOG user"),
        "Log in to GOG…",
        notSignedInText: "Not logged in",
        againLabel: "Log in again…");

    private async void GogLogin_Click(object sender, RoutedEventArgs e)
    {
        var win = new WebLoginWindow(
            title: "Log in to GOG",
            instructions: "Log in on GOG's page. Showcase receives a login code from GOG, never your password.",
            url: Showcase.Core.Gog.GogAuth.LoginUrl,
            isRedirect: Showcase.Core.Gog.GogAuth.IsLoginRedirect)
        { Owner = this };
        if (win.ShowDialog() != true || win.ResultUri is null) return;
        // ExtractCode works on the redirect's string form; a null result gets a message and no
        // login attempt.
        var code = Showcase.Core.Gog.GogAuth.ExtractCode(win.ResultUri.ToString());
        if (code is null)
        {
            MessageBox.Show(this, "GOG did not return a login code.", "GOG");
            return;
        }
        await CompleteGogLoginAsync(code);
    }

    /// <summary>The fallback for pages that may have changed since the build that
    /// worked: sign in in a real browser, paste the code in.</summary>
    private async void GogBrowserLogin_Click(object sender, RoutedEventArgs e)
    {
        var code = AskPastedCode(PasteLoginWindow.ForGog());
        if (code is not null) await CompleteGogLoginAsync(code);
    }

    private Task CompleteGogLoginAsync(string code) => CompleteLoginAsync(
        "GOG", () => _service.GogAuth.LoginWithCodeAsync(code, CancellationToken.None), UpdateGogStatus);

    /// <summary>
    /// GOG logout is synchronous and does not clear any embedded-browser data, unlike the other
    /// stores' sign-outs.
    /// </summary>
    private void GogLogout_Click(object sender, RoutedEventArgs e)
    {
        _service.GogAuth.Logout();
        UpdateGogStatus();
    }

    /// <summary>
    /// Clearing browser data resets only the Steam and Nintendo flags, the two sign-ins stored as
    /// flags; the other stores' logins are held by their auth objects and are not touched here.
    /// </summary>
    private async void ClearWebData_Click(object sender, RoutedEventArgs e)
    {
        await HiddenBrowser.ClearBrowsingDataAsync();
        _service.Settings.Update(s =>
        {
            s.SteamWebSignIn = false;
            s.NintendoWebSignIn = false;
        });
        SteamWebSession.Forget();
        UpdateSteamStatus();
        UpdateNintendoStatus();
        MessageBox.Show(this, "The embedded browser's logins were cleared.", "Showcase");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed values are compared with the stored value or "", so stray spaces count as no
        // change. For example, a box holding "  " against a stored null gives "" == "", so nothing
        // is written and AccountsChanged stays false.
        var key = SteamKeyBox.Password.Trim();
        var id = SteamIdBox.Text.Trim();
        var current = _service.Settings.Load();
        if (key != (current.SteamApiKey ?? "") || id != (current.SteamId ?? ""))
        {
            _service.Settings.Update(s =>
            {
                // An empty box is saved as null rather than "", so later loads treat the value as
                // unset.
                s.SteamApiKey = key.Length == 0 ? null : key;
                s.SteamId = id.Length == 0 ? null : id;
            });
            AccountsChanged = true;
        }
        // Setting DialogResult closes the window with a true result even when nothing was saved.
        DialogResult = true;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        GameActions.Open(e.Uri.AbsoluteUri);
        // Marking the event handled stops the hyperlink's default navigation after GameActions has
        // opened the link.
        e.Handled = true;
    }
}
