/*
 * Shows the profile of one copy of a game stack at a time, with a strip of toggle buttons for
 * switching when the stack has several copies. Each switch builds a fresh view model, rebinds the
 * DataContext, refreshes the hide and launch buttons, and then loads the profile asynchronously.
 * Hide clicks only record a pending per-copy flag in HiddenChanges, and the window closes once
 * every copy is pending hidden.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Showcase.Core.Models;
using Showcase.Core.Sync;

namespace Showcase.App;

public partial class GameProfileWindow
{
	private readonly SyncService _service;
	private readonly IReadOnlyList<Game> _copies;
	private GameProfileViewModel _vm = null!;

	public Dictionary<Game, bool> HiddenChanges { get; } = new();

	public GameProfileWindow(SyncService service, GameStack stack)
	{
		InitializeComponent();
		_service = service;
		_copies = stack.Copies;

		CopySwitcher.Visibility = _copies.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
		PlatformBadge.Visibility = _copies.Count > 1 ? Visibility.Collapsed : Visibility.Visible;

		foreach (var copy in _copies)
		{
			// Copies sharing a platform are numbered by their order in the stack, so two copies
			// give "Name 1" and "Name 2", while a lone copy keeps the plain name; physical copies
			// use PlatformLabel instead.
			var sameFamily = _copies.Where(c => c.Platform == copy.Platform).ToList();
			var label = sameFamily.Count > 1
				? $"{copy.PlatformName} {sameFamily.IndexOf(copy) + 1}"
				: copy.PlatformName;
			var button = new RadioButton
			{
				Content = copy.IsPhysical ? copy.PlatformLabel : label,
				GroupName = "Copy",
				Tag = copy,
				Margin = new Thickness(0, 0, 6, 0),
				// Toggle-button, not radio: switching copies must look like a
				// view switch rather than a thick native form control.
				Style = (Style)FindResource(typeof(System.Windows.Controls.Primitives.ToggleButton)),
				IsChecked = copy == stack.Primary,
			};
			// This handler is attached after IsChecked is set, so the primary's button does not
			// load anything at construction, which is why Loaded does it.
			button.Checked += async (_, _) => await ShowCopyAsync(copy);
			CopySwitcher.Children.Add(button);
		}

		Loaded += async (_, _) => await ShowCopyAsync(stack.Primary);
	}

	private async Task ShowCopyAsync(Game copy)
	{
		// _vm is null before the first load; the guard stops a reselected copy from rebuilding its
		// view model and reloading.
		if (_vm?.Game == copy) return;
		_vm = new GameProfileViewModel(_service, copy);
		DataContext = _vm;
		UpdateHideButton();
		LauncherButton.Visibility = GameActions.CanLaunch(copy) ? Visibility.Visible : Visibility.Collapsed;
		LauncherButton.Content = GameActions.LaunchLabel(copy);
		await _vm.LoadAsync();
	}

	/// <summary>
	/// A pending toggle takes precedence over the flag stored on the game.
	/// </summary>
	private bool IsHidden =>
		HiddenChanges.TryGetValue(_vm.Game, out var hidden) ? hidden : _vm.Game.IsHidden;

	private void UpdateHideButton()
	{
		Showcase.App.Icon.SetGlyph(HideButton, IsHidden ? "\uE890" : "\uED1A");
		HideButton.Content = (IsHidden ? "Unhide" : "Hide")
			+ (_copies.Count > 1 ? " this copy (" + _vm.Game.PlatformLabel + ")" : " game");
	}

	private void Launcher_Click(object sender, RoutedEventArgs e) => GameActions.OpenInLauncher(_vm.Game);

	private void Store_Click(object sender, RoutedEventArgs e) => GameActions.OpenStorePage(_vm.Game);

	private void Screenshot_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement { DataContext: Screenshot shot } || _vm.Profile is not { } profile)
		{
			return;
		}

		var viewer = new ScreenshotViewer(
			profile.Screenshots,
			profile.Screenshots.ToList().IndexOf(shot),
			_vm.Game.Title)
		{ Owner = this };
		viewer.ShowDialog();
	}

	private void Hide_Click(object sender, RoutedEventArgs e)
	{
		// Flips only the displayed copy; the other copies keep their pending or stored state.
		HiddenChanges[_vm.Game] = !IsHidden;

		// The window closes only once every copy's pending state is hidden.
		// For a single copy this closes immediately.
		var stackHidden = _copies.All(c => HiddenChanges.TryGetValue(c, out var hidden) ? hidden : c.IsHidden);
		if (stackHidden)
		{
			Close();
			return;
		}

		UpdateHideButton();
	}
}
