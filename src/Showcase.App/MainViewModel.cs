using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Showcase.Core.Models;
using Showcase.Core.Storage;
using Showcase.Core.Sync;

namespace Showcase.App;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The PlatformFilter value that means "show everything".</summary>
    private const string AllPlatforms = "All platforms";

    /// <summary>
    /// How long a store's library stays fresh before it is synced again at launch.
    /// </summary>
    private static readonly TimeSpan AutoSyncAfter = TimeSpan.FromHours(6);

    private readonly SyncService _service;

    /// <summary>Every game in the library, hidden ones included.</summary>
    private IReadOnlyList<Game> _games = [];

    /// <summary>True while the page is settling its saved options; those are not user choices.</summary>
    private readonly bool _restoringSettings;

    /// <summary>
    /// One row per game for the list: copies of the same game on several platforms share a row.
    /// </summary>
    private readonly ObservableCollection<GameStack> _entries = [];

    public MainViewModel(SyncService service)
    {
        _service = service;
        GamesView = CollectionViewSource.GetDefaultView(_entries);
        // The filter reads SearchText and PlatformFilter each time it runs, so their change
        // handlers must refresh the view; a blank or whitespace search matches everything.
        GamesView.Filter = o => o is GameStack e
            && (PlatformFilter == AllPlatforms || e.OnPlatform(PlatformFilter))
            && (string.IsNullOrWhiteSpace(SearchText)
                || e.Copies.Any(c => c.Title.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase)));
        GamesView.SortDescriptions.Add(new SortDescription(nameof(GameStack.Title), ListSortDirection.Ascending));

        AppSettings saved = service.Settings.Load();
        // Setting the two properties below fires their change handlers; this flag stops them
        // writing the just-loaded values straight back to settings.
        _restoringSettings = true;
        IsStatsView = saved.ShowStats;
        IsListLayout = saved.ListLayout;
        _restoringSettings = false;
    }

    public ICollectionView GamesView { get; }

    [ObservableProperty] public partial IReadOnlyList<string> PlatformOptions { get; set; } = [AllPlatforms];
    [ObservableProperty] public partial string SearchText { get; set; } = "";

    [ObservableProperty] public partial string PlatformFilter { get; set; } = AllPlatforms;
    /// <summary>The same library, as numbers worth looking at rather than a list to page through.</summary>
    [NotifyPropertyChangedFor(nameof(IsLibraryPage), nameof(IsListView), nameof(IsPosterView), nameof(ShowsGameList), nameof(ShowsStats))]
    [ObservableProperty] public partial bool IsStatsView { get; set; }

    /// <summary>True lays the games out as a list: title and platform rows, no art to wait for.</summary>
    [NotifyPropertyChangedFor(nameof(IsListView), nameof(IsPosterView))]
    [ObservableProperty] public partial bool IsListLayout { get; set; }

    /// <summary>
    /// Only true is acted on: clearing this does not switch to the stats page.
    /// </summary>
    public bool IsLibraryPage { get => !IsStatsView; set { if (value) IsStatsView = false; } }
    public bool IsListView => !IsStatsView && IsListLayout;
    public bool IsPosterView => !IsStatsView && !IsListLayout;
    /// <summary>
    /// Stats stay hidden while the library has no games, even on the stats page.
    /// </summary>
    public bool ShowsStats => IsStatsView && !IsLibraryEmpty;
    public bool ShowsGameList => !IsStatsView;
    [ObservableProperty] public partial LibraryStats Stats { get; set; } = LibraryStats.From([]);
    [ObservableProperty] public partial bool ShowHidden { get; set; }

    /// <summary>
    /// Asks the shell to open the profile of the given game.
    /// </summary>
    public event Action<GameStack>? ProfileRequested;

    /// <summary>Sync menus are disabled while a run is in progress.</summary>
    [NotifyCanExecuteChangedFor(nameof(SyncAllCommand), nameof(SyncPlatformCommand))]
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string Status { get; set; } = "";
    [ObservableProperty] public partial string Summary { get; set; } = "";
    [ObservableProperty] public partial string AccountsSummary { get; set; } = "";
    /// <summary>True when there are no games at all yet, so the page offers sync instead of an empty list.</summary>
    [NotifyPropertyChangedFor(nameof(ShowsStats))]
    [ObservableProperty] public partial bool IsLibraryEmpty { get; set; } = true;
    /// <summary>Every platform in the library, best-first, counted after the hidden-game filter.</summary>
    public IReadOnlyList<PlatformCount> PlatformCounts => [.. Stats.PerPlatform.OrderBy(p => Platforms.Rank(p.Platform))];

    /// <summary>
    /// The started games, rebuilt whenever Stats is replaced.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<AchievedGame> AchievedGames { get; set; } = [];

    /// <summary>What the box shows above the list.</summary>
    private void UpdateSummary()
    {
        int shown = GamesView.Cast<object>().Count();
        // Counted over the whole library whether or not hidden games are shown.
        int hidden = _games.Count - VisibleGames.Count;
        // E.g. 120 rows, 30 passing the filter, 4 hidden gives "Showing 30 of 120 games  ·  4
        // hidden".
        Summary = (shown == _entries.Count ? $"{shown:N0} games" : $"Showing {shown:N0} of {_entries.Count:N0} games")
            + (hidden > 0 ? $"  ·  {hidden:N0} hidden" : "");
    }

    public async Task StartAsync()
    {
        Reload();
        var last = _service.Library.GetLastSuccessfulSyncs();
        // Syncs when any connected store has never synced or last synced over 6 hours ago; one
        // stale store syncs them all.
        if (_service.Providers.Any(p => p.IsConfigured
                && (!last.TryGetValue(p.Platform, out var at) || DateTimeOffset.UtcNow - at > AutoSyncAfter))
            && SyncAllCommand.CanExecute(null))
        {
            await SyncAllCommand.ExecuteAsync(null);
            // RunSync sets Status when it ends, so the last-synced line below is skipped.
            return; // the status is rewritten when the sync finishes
        }

        // Max needs at least one value, which Count > 0 guarantees.
        Status = last.Count > 0
            ? $"Last synced {last.Values.Max().ToLocalTime():g}"
            : "Set up your accounts, then sync.";
    }

    /// <summary>
    /// Sync all also needs a connected store; a single platform sync only needs no run in progress.
    /// </summary>
    private bool CanSyncAll() => !IsBusy && _service.Providers.Any(p => p.IsConfigured);
    private bool CanSync() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSyncAll), IncludeCancelCommand = true)]
    private Task SyncAll(CancellationToken ct) => RunSync(p => _service.SyncAllAsync(p, ct));

    [RelayCommand(CanExecute = nameof(CanSync))]
    private Task SyncPlatform(string platform, CancellationToken ct) =>
        RunSync(async p => [await _service.SyncAsync(_service.Provider(platform), p, ct)]);

    private async Task RunSync(Func<IProgress<string>, Task<IReadOnlyList<SyncResult>>> sync)
    {
        IsBusy = true;
        try
        {
            // Progress is created here on the UI thread, so reports from the background sync are
            // posted back to it before Status is set.
            var progress = new Progress<string>(m => Status = m);
            // Task.Run keeps the store calls off the UI thread; the await resumes on it, so Reload
            // can touch the bound collection.
            IReadOnlyList<SyncResult> results = await Task.Run(() => sync(progress));
            Reload();
            Status = results.Count == 0
                ? "Nothing to sync: set up an account first."
                : string.Join("    ", results);
        }
        catch (OperationCanceledException)
        {
            Status = "Sync cancelled.";
        }
        finally
        {
            // Without this the sync commands would stay disabled after any failure.
            IsBusy = false;
        }
    }

    /// <summary>A game is selected.</summary>
    private bool HasSelection() => SelectedEntry is not null;

    [RelayCommand(CanExecute = nameof(SelectedCanLaunch))]
    private void OpenInLauncher() => GameActions.OpenInLauncher(LaunchableCopy!);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void OpenProfile() => ProfileRequested?.Invoke(SelectedEntry!);

    /// <summary>
    /// Every copy takes the state opposite to the stack's current one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ToggleHidden() => SetHidden(SelectedEntry!.Copies, !SelectedEntry!.IsHidden);

    [RelayCommand]
    private void AddGame() => EditPhysicalRequested?.Invoke(null);

    [NotifyCanExecuteChangedFor(nameof(OpenInLauncherCommand), nameof(OpenProfileCommand), nameof(ToggleHiddenCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditPhysicalCommand), nameof(RemovePhysicalCommand))]
    [NotifyPropertyChangedFor(nameof(HideMenuHeader), nameof(SelectedHasPhysicalCopy), nameof(SelectedCanLaunch), nameof(LaunchMenuHeader))]
    [ObservableProperty] public partial GameStack? SelectedEntry { get; set; }

    public bool SelectedHasPhysicalCopy => SelectedEntry?.HasPhysicalCopy == true;

    /// <summary>The shell opens its box editor with the copy to edit (null to add one).</summary>
    public event Action<Game?>? EditPhysicalRequested;

    /// <summary>Which copy would be launched for the current selection.</summary>
    private Game? LaunchableCopy
    {
        get
        {
            GameStack? g = SelectedEntry;
            return g is null ? null : GameActions.Launchable(g.Copies, g.Primary);
        }
    }

    public bool SelectedCanLaunch => LaunchableCopy is not null;
    public string LaunchMenuHeader => LaunchableCopy is not { } game ? "Open in launcher" : GameActions.LaunchLabel(game);
    public string HideMenuHeader => SelectedEntry?.IsHidden == true ? "Unhide game" : "Hide game";

    [NotifyPropertyChangedFor(nameof(ThemeGlyph), nameof(ThemeTooltip))]
    [ObservableProperty] public partial AppTheme Theme { get; set; } = App.SavedTheme;

    public string ThemeGlyph => Theme switch
    {
        AppTheme.Light => "\uE706",
        AppTheme.Dark => "\uE708",
        _ => "\uE7F4",
    };

    public string ThemeTooltip => Theme switch
    {
        AppTheme.Light => "Theme: light. Click for dark",
        AppTheme.Dark => "Theme: dark. Click to follow Windows",
        _ => "Theme: follows Windows. Click for light",
    };

    [RelayCommand]
    private void CycleTheme()
    {
        // System goes to Light, Light to Dark, and any other value back to System.
        Theme = Theme switch
        {
            AppTheme.System => AppTheme.Light,
            AppTheme.Light => AppTheme.Dark,
            _ => AppTheme.System,
        };
        App.SetTheme(Theme);
    }

    private bool HasPhysicalSelection() => SelectedEntry?.HasPhysicalCopy == true;

    [RelayCommand(CanExecute = nameof(HasPhysicalSelection))]
    private void EditPhysical() => EditPhysicalRequested?.Invoke(SelectedEntry!.PhysicalCopy);

    [RelayCommand(CanExecute = nameof(HasPhysicalSelection))]
    private void RemovePhysical()
    {
        Game copy = SelectedEntry!.PhysicalCopy!;
        // Anything but OK leaves the copy in place.
        if (MessageBox.Show($"Remove your physical copy of \"{copy.Title}\" ({copy.Console ?? "no console"}) from Showcase?",
                "Remove physical copy", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        _service.Library.DeleteManualGame(copy.ExternalId);
        Reload();
        Status = "Removed the physical copy of \"" + copy.Title + "\".";
    }

    /// <summary>Called by the shell once the box editor has saved a copy; selects it.</summary>
    public void PhysicalSaved(Game game, bool added)
    {
        Reload();
        // Finds the row holding the saved copy by platform and id; none is selected when that row
        // is filtered out of the source.
        SelectedEntry = _entries.FirstOrDefault(s => s.Copies.Any(c => c.Platform == game.Platform && c.ExternalId == game.ExternalId));
        Status = added ? $"Added \"{game.Title}\" ({game.PlatformLabel})." : "Saved \"" + game.Title + "\".";
    }

    public void SetHidden(IReadOnlyCollection<Game> copies, bool hidden)
    {
        // One store call per copy, then a single reload.
        foreach (Game copy in copies)
            _service.Library.SetHidden(copy.Platform, copy.ExternalId, hidden);
        Reload();
        string title = GameStack.ShortestTitle(copies);
        // The count is shown only for more than one copy.
        string count = copies.Count > 1 ? $" ({copies.Count} copies)" : "";
        Status = hidden
            ? $"Hid \"{title}\"{count}. Tick \"Show hidden\" to find it again."
            : $"\"{title}\"{count} is back in your library.";
    }

    public IReadOnlyList<Game> VisibleGames { get; private set; } = [];

    private void RefreshView()
    {
        GamesView.Refresh();
        UpdateSummary();
    }

    /// <summary>
    /// Reads everything from the database straight away, so the window is usable before the sync
    /// starts.
    /// </summary>
    public void Reload()
    {
        _games = [.. _service.Library.GetGames()];
        // VisibleGames is set before Stats, the platform options and the rows, which all read it.
        IsLibraryEmpty = _games.Count == 0;
        VisibleGames = [.. _games.Where(g => !g.IsHidden)];
        Stats = LibraryStats.From(VisibleGames);
        UpdatePlatformOptions();
        RebuildEntries();
        UpdateAccountsSummary();
    }

    /// <summary>
    /// One row per game, rebuilt from the visible games (or all of them when hidden games are
    /// shown) and sorted and filtered by the view; the selected game stays selected.
    /// </summary>
    private void RebuildEntries()
    {
        // The stacks are replaced by new ones, so the selection is remembered by platform and id
        // and found again after the rebuild.
        HashSet<(string Platform, string ExternalId)>? selected = SelectedEntry?.Copies
            .Select(c => (c.Platform, c.ExternalId)).ToHashSet();
        _entries.Clear();
        IReadOnlyList<Game> source = ShowHidden ? _games : VisibleGames;
        foreach (GameStack e in GameStack.Build(source))
            _entries.Add(e);
        // Picks the first new stack sharing any copy with the old selection; null when none
        // survive, e.g. a game just hidden while hidden games are not shown.
        SelectedEntry = selected is null ? null
            : _entries.FirstOrDefault(s => s.Copies.Any(c => selected.Contains((c.Platform, c.ExternalId))));
        GamesView.Refresh();
        UpdateSummary();
        // Raised by hand because SelectedEntry may raise no change when its new value compares
        // equal to the old one, while the hidden state may have changed.
        OnPropertyChanged(nameof(HideMenuHeader));
    }

    public void UpdateAccountsSummary()
    {
        var names = _service.Providers.Where(p => p.IsConfigured).Select(p => Platforms.DisplayName(p.Platform)).ToList();
        AccountsSummary = names.Count == 0 ? "No stores connected" : "Connected: " + string.Join(", ", names);
        // Whether a provider is configured raises no change itself, so Sync all is rechecked here.
        SyncAllCommand.NotifyCanExecuteChanged();
    }

    private void UpdatePlatformOptions()
    {
        IReadOnlyList<Game> source = ShowHidden ? _games : VisibleGames;
        List<string> options = [AllPlatforms];
        // Options are display names, ranked by platform family and listed once each.
        options.AddRange(source.Select(g => g.Family).Distinct().OrderBy(Platforms.Rank).Select(Platforms.DisplayName));
        PlatformOptions = options;
        // A chosen platform whose last game has been hidden or removed is no longer offered, so
        // the filter falls back to all.
        if (!PlatformOptions.Contains(PlatformFilter))
            PlatformFilter = AllPlatforms;
    }
    partial void OnShowHiddenChanged(bool value)
    {
        UpdatePlatformOptions();
        RebuildEntries();
    }
    partial void OnSearchTextChanged(string value) => RefreshView();
    partial void OnPlatformFilterChanged(string value)
    {
        // A null from the binding resets the filter; that assignment re-enters this handler with a
        // value, which refreshes.
        if (value is null)
            PlatformFilter = AllPlatforms;
        else
            RefreshView();
    }

    partial void OnIsStatsViewChanged(bool value)
    {
        if (!_restoringSettings)
            _service.Settings.Update(s => s.ShowStats = value);
    }

    partial void OnIsListLayoutChanged(bool value)
    {
        if (!_restoringSettings)
            _service.Settings.Update(s => s.ListLayout = value);
    }

    partial void OnStatsChanged(LibraryStats value)
    {
        // PlatformCounts is derived from Stats and raises no change of its own.
        OnPropertyChanged(nameof(PlatformCounts));
        AchievedGames = value.Achievements.Started.Select(g => new AchievedGame(g, _service)).ToList();
    }
}
