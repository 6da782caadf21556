/*
 * Lets the user type a title and console, search store cover art, pick one option and save a new
 * or edited game. The constructor fills the console list and either starts empty or seeds the
 * picker with the edited game's current cover. Every search replaces the picker contents and
 * cancels the one before it through the shared `_search` source. Save_Click writes through the
 * library store, then sets `Saved` and `DialogResult`.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Showcase.Core.Models;
using Showcase.Core.Physical;
using Showcase.Core.Storage;
using Showcase.Core.Util;

namespace Showcase.App;

/// <summary>One labelled cover option in the picker ("No cover" plus each store's box art).</summary>
public sealed record CoverChoice(CoverCandidate? Cover)
{
    /// <summary>
    /// A null Cover is the "No cover" entry, so each property falls back to title-card wording.
    /// </summary>
    public string Title => Cover?.Title ?? "No cover";
    public string? PosterUrl => Cover?.PosterUrl;
    public string? ImageUrl => Cover?.ImageUrl;
    public string Source => Cover?.Source ?? "Title card only";

    public string Tooltip => Cover is null
        ? "Save without art: the game shows as a title card"
        : $"{Cover.Title} ({Cover.Source})";
}

/// <summary>Manually adds a cartridge/disc to the library, optionally enriched with store cover art.</summary>
public partial class AddGameWindow : Window
{
    private readonly LibraryStore _library;
    private readonly Game? _editing;
    /// <summary>
    /// Holds the latest search's source: a new search cancels the one before it, and closing the
    /// window cancels whatever is still running.
    /// </summary>
    private CancellationTokenSource? _search;

    /// <summary>Set when a game was saved.</summary>
    public Game? Saved { get; private set; }

    public AddGameWindow(LibraryStore library, Game? editing = null)
    {
        InitializeComponent();
        _library = library;
        _editing = editing;
        ConsoleBox.ItemsSource = PhysicalProvider.Consoles;

        if (editing is null)
        {
            ConsoleBox.SelectedItem = "Nintendo Switch";
            SetResults([], "Type a title, pick the console, then Find cover.");
        }
        else
        {
            Title = "Edit physical copy";
            SaveButton.Content = "Save";
            TitleBox.Text = editing.Title;
            ConsoleBox.Text = editing.Console ?? "";
            // The edited game's stored art is rebuilt as a candidate only when it has a ClientId;
            // otherwise the picker holds just "No cover".
            var current = editing.ClientId is null ? null : new CoverCandidate(
                editing.Title, editing.PosterUrl, editing.ImageUrl, editing.StoreUrl, editing.ClientId, "Current cover");
            SetResults(current is null ? [] : [current], null);
            // Index 1, because index 0 is always the prepended "No cover" choice.
            if (current is not null) Results.SelectedIndex = 1;
        }

        Loaded += (_, _) => TitleBox.Focus();
        Closed += (_, _) => _search?.Cancel();
        UpdateSaveButton();
    }

    private void SetResults(IReadOnlyList<CoverCandidate> covers, string? message)
    {
        // "No cover" is always prepended, so the list is never empty and index 0 always means
        // saving without art.
        Results.ItemsSource = covers.Select(c => new CoverChoice(c)).Prepend(new CoverChoice(null)).ToList();
        SearchMessage.Text = message ?? "";
        SearchMessage.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        // The message and the result list are shown one at a time, never together.
        Results.Visibility = message is null ? Visibility.Visible : Visibility.Collapsed;
        // Replacing ItemsSource can drop the selection; when it does, this falls back to "No
        // cover".
        if (Results.SelectedIndex < 0) Results.SelectedIndex = 0;
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void TitleBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(TitleBox.Text)) return;
        e.Handled = true;
        await SearchAsync();
    }

    private async void ConsoleBox_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateSaveButton();
        // The IsLoaded check keeps the constructor's initial console selection from starting a
        // search.
        if (IsLoaded && !string.IsNullOrWhiteSpace(TitleBox.Text)) await SearchAsync();
    }

    private async Task SearchAsync()
    {
        _search?.Cancel();
        // The local `cts` is captured so this search checks its own token, not the field's, which
        // a newer search may already have replaced.
        var cts = _search = new CancellationTokenSource();
        var console = ConsoleBox.SelectedItem as string ?? ConsoleBox.Text;
        SetResults([], "Searching…");
        try
        {
            var covers = await PhysicalProvider.FindCoversAsync(TitleBox.Text, console, cts.Token);
            // A newer search cancelled this one, so its results are dropped rather than
            // overwriting the newer list.
            if (cts.IsCancellationRequested) return;
            SetResults(covers, covers.Count == 0 ? "Nothing found. Try a shorter title, or save without a cover." : null);
            if (covers.Count > 0) Results.SelectedIndex = 1;
        }
        catch (Exception ex) when (Http.IsTransient(ex, cts.Token))
        {
            SetResults([], $"The cover search failed ({ex.Message}). You can still save without a cover.");
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
    }

    private void Results_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var cover = (Results.SelectedItem as CoverChoice)?.Cover;
        ChosenText.Text = cover is null ? "No cover: the game shows as a title card." : $"Cover: {cover.Title} ({cover.Source})";
        // Choosing a cover while the title is blank fills the title from that cover.
        if (cover is not null && string.IsNullOrWhiteSpace(TitleBox.Text)) TitleBox.Text = cover.Title;
    }

    private void Inputs_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateSaveButton();

    /// <summary>
    /// Both Save and Find cover stay disabled until the title has a non-blank character.
    /// </summary>
    private void UpdateSaveButton() =>
        SaveButton.IsEnabled = SearchButton.IsEnabled = !string.IsNullOrWhiteSpace(TitleBox.Text);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the selected list item and falls back to typed text; after trimming, an empty
        // console is stored as null.
        var console = (ConsoleBox.SelectedItem as string ?? ConsoleBox.Text).Trim();
        // When editing, the existing Game object is changed in place rather than replaced.
        var game = _editing ?? PhysicalProvider.NewGame(TitleBox.Text, console);
        game.Title = TitleBox.Text.Trim();
        game.Console = console.Length == 0 ? null : console;
        // When "No cover" is chosen, a null cover is passed.
        PhysicalProvider.ApplyCover(game, (Results.SelectedItem as CoverChoice)?.Cover);
        _library.SaveManualGame(game);
        Saved = game;
        DialogResult = true;
    }
}
