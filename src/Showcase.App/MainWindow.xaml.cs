/*
 * Code-behind that binds the window to a MainViewModel, answers its profile and physical-game
 * requests with owned modal dialogs, and passes each dialog's result back to it. Startup work runs
 * on Loaded, and the splash closes once content first renders. Library mouse and key handlers call
 * view-model commands only after checking CanExecute.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Showcase.Core.Models;

namespace Showcase.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new(App.Service);

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        _vm.ProfileRequested += ShowProfile;
        _vm.EditPhysicalRequested += EditPhysical;
        ContentRendered += async (_, _) => await App.CloseSplashAsync();
        Loaded += async (_, _) => await _vm.StartAsync();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                About_Click(this, e);
                e.Handled = true;
            }
        };
    }

    private void ShowProfile(GameStack stack)
    {
        var profile = new GameProfileWindow(App.Service, stack) { Owner = this };
        profile.ShowDialog();
        // HiddenChanges pairs keys with a hidden flag, so grouping by flag sends one SetHidden
        // call per value: three hides and one unhide make two calls.
        foreach (var group in profile.HiddenChanges.GroupBy(c => c.Value))
            _vm.SetHidden(group.Select(c => c.Key).ToList(), group.Key);
        // Reload happens only when no SetHidden call was made.
        if (profile.HiddenChanges.Count == 0) _vm.Reload();
    }

    private void EditPhysical(Game? game)
    {
        var edit = new AddGameWindow(App.Service.Library, game) { Owner = this };
        // The flag is true when no game was passed in, meaning a new entry was created.
        if (edit.ShowDialog() == true && edit.Saved is { } saved) _vm.PhysicalSaved(saved, game is null);
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void Accounts_Click(object sender, RoutedEventArgs e)
    {
        var window = new AccountsWindow(App.Service) { Owner = this };
        window.ShowDialog();
        _vm.UpdateAccountsSummary();
        // The sync task is discarded, so this handler returns without waiting for it.
        if (window.AccountsChanged && _vm.SyncAllCommand.CanExecute(null)) _ = _vm.SyncAllCommand.ExecuteAsync(null);
    }

    private void SyncMenuButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = SyncMenuButton.ContextMenu!;
        menu.PlacementTarget = SyncMenuButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.DataContext = _vm;
        menu.IsOpen = true;
    }

    private void Library_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element, using the visual parent for Visual nodes and the
        // logical parent otherwise, and stops at the control itself. A profile opens only when the
        // click lands inside a row or item.
        for (var source = e.OriginalSource as DependencyObject; source is not null && source != sender; source = source is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(source) : System.Windows.LogicalTreeHelper.GetParent(source))
        {
            if (source is DataGridRow or ListBoxItem) { OpenProfile(); return; }
        }
    }

    private void Library_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OpenProfile();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && _vm.ToggleHiddenCommand.CanExecute(null))
        {
            _vm.ToggleHiddenCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OpenProfile()
    {
        if (_vm.OpenProfileCommand.CanExecute(null)) _vm.OpenProfileCommand.Execute(null);
    }
}
