using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Showcase.App;

public partial class StatsView : UserControl
{
    private MainViewModel? _vm;
    private BragCardData? _card;
    private bool _cardStale = true;
    private int _buildVersion;

    public StatsView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            // Detach from the previous view model first, so its stats changes no longer rebuild
            // this view's card.
            if (_vm is not null) _vm.PropertyChanged -= OnViewModelChanged;
            _vm = e.NewValue as MainViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnViewModelChanged;
            _cardStale = true;
        };

        // The card is only rebuilt once the tab is actually shown and something
        // changed since the last build.
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible && _cardStale) await RebuildCardAsync();
        };
    }

    private async void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.Stats)) return;

        _cardStale = true;
        // While hidden, the card is only marked stale; the visibility handler builds it once the
        // tab is shown.
        if (IsVisible) await RebuildCardAsync();
    }

    /// <summary>
    /// Builds a new card from the current stats and visible games and shows it in the preview.
    /// </summary>
    private async Task RebuildCardAsync()
    {
        if (_vm is null) return;
        // Cleared before the await, so a stats change arriving mid-build marks the card stale
        // again and starts a newer build.
        _cardStale = false;

        // A slow build must not clobber a newer rebuild with a card built from older
        // stats, so only the latest call is allowed to publish.
        int version = ++_buildVersion;
        // The version is bumped before this early return, so a build still in flight from earlier
        // stats is discarded instead of replacing this message.
        if (_vm.Stats.TotalCopies == 0)
        {
            ShowMessage("Sync a store to make your brag card.");
            return;
        }

        ShowMessage("Picking posters…");
        BragCardData card = await BragCard.BuildAsync(_vm.Stats, _vm.VisibleGames);
        if (version != _buildVersion) return;

        // Set only after the version check, so Copy and Save render the card last published to the
        // preview.
        _card = card;
        CardPreview.DataContext = card;
        ShowMessage(null);
    }

    private void ShowMessage(string? message)
    {
        CardMessage.Text = message ?? "";
        CardMessage.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Shuffle_Click(object sender, RoutedEventArgs e) => await RebuildCardAsync();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_card is null) return;
        try
        {
            // 1:1 to the on-screen preview, smaller than the 2x export.
            Clipboard.SetImage(BragCard.Render(_card, 1));
            _vm!.Status = "Brag card copied: paste it anywhere.";
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Another app is holding the clipboard, which is not our bug.
            _vm!.Status = "Couldn't copy: another app is using the clipboard. Try again.";
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_card is null) return;
        var dialog = new SaveFileDialog
        {
            Title = "Save brag card",
            Filter = "PNG image|*.png",
            FileName = $"my-game-collection-{DateTime.Now:yyyy-MM-dd}.png",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        BragCard.SavePng(BragCard.Render(_card, 2), dialog.FileName);
        _vm!.Status = "Brag card saved to " + dialog.FileName;
    }
}
