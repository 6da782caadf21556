/*
 * All navigation paths (keys, mouse wheel and both buttons) go through GoAsync, which checks the
 * index and then calls ShowAsync. ShowAsync updates the counter and buttons, loads a small
 * thumbnail and then the large image, and compares against the _loading counter so that only the
 * latest step may change the picture.
 */
using System.Windows;
using System.Windows.Input;
using Showcase.Core.Models;

namespace Showcase.App;

/// <summary>
/// Steps through a game's screenshots, showing the thumbnail first and the full-size image once it has loaded.
/// </summary>
public partial class ScreenshotViewer : Window
{
    private readonly IReadOnlyList<Screenshot> _shots;
    private int _index;

    // Bumps on every step, so a large image that finishes after the next step has already been chosen is discarded.
    private int _loading;

    public ScreenshotViewer(IReadOnlyList<Screenshot> shots, int index, string gameTitle)
    {
        InitializeComponent();
        _shots = shots;
        // Keeps the starting index in range: index 7 with 5 shots becomes 4, and with no shots it
        // becomes 0 and ShowAsync shows nothing.
        _index = Math.Clamp(index, 0, Math.Max(0, shots.Count - 1));
        Title = gameTitle + ": screenshots";
        // 85% of the work area, but never smaller than the window's minimum size.
        Width = Math.Max(MinWidth, SystemParameters.WorkArea.Width * 0.85);
        Height = Math.Max(MinHeight, SystemParameters.WorkArea.Height * 0.85);
        Loaded += async (_, _) => await ShowAsync();
        PreviewKeyDown += async (_, e) =>
        {
            int? next = e.Key switch
            {
                Key.Right or Key.Down or Key.PageDown => _index + 1,
                Key.Left or Key.Up or Key.PageUp => _index - 1,
                Key.Home => 0,
                Key.End => _shots.Count - 1,
                _ => null,
            };
            // Escape closes and a navigation key steps; any other key returns before Handled is
            // set, so it passes on to other handlers.
            if (e.Key == Key.Escape) Close();
            else if (next is { } i) await GoAsync(i);
            else return;
            e.Handled = true;
        };
        // Wheel down (negative delta) moves forward, wheel up moves back.
        MouseWheel += async (_, e) => await GoAsync(_index + (e.Delta < 0 ? 1 : -1));
    }

    private async void Previous_Click(object sender, RoutedEventArgs e) => await GoAsync(_index - 1);

    private async void Next_Click(object sender, RoutedEventArgs e) => await GoAsync(_index + 1);

    private async Task GoAsync(int index)
    {
        // Out-of-range steps and steps to the current shot do nothing, so pressing Right on the
        // last shot doesn't reload it.
        if (index < 0 || index >= _shots.Count || index == _index) return;
        _index = index;
        await ShowAsync();
    }

    private async Task ShowAsync()
    {
        int version = ++_loading;
        Counter.Text = _shots.Count == 0 ? "" : $"{_index + 1} / {_shots.Count}";
        PreviousButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = _index < _shots.Count - 1;
        if (_shots.Count == 0) return;
        Screenshot shot = _shots[_index];

        Message.Text = "";
        System.Windows.Media.Imaging.BitmapSource? thumb =
            await ImageLoader.LoadBitmapAsync(shot.ThumbnailUrl, decodePixelWidth: 400);
        // A step taken while the thumbnail was loading has bumped _loading, so this stale load
        // stops before touching the image.
        if (version != _loading) return;
        Shot.Source = thumb;
        // A missing thumbnail leaves a blank picture with a loading note until the full image
        // arrives.
        if (thumb == null) Message.Text = "Loading…";

        System.Windows.Media.Imaging.BitmapSource? full =
            await ImageLoader.LoadBitmapAsync(shot.FullUrl, decodePixelWidth: 2560);
        if (version != _loading) return;
        if (full != null) Shot.Source = full;
        // The error shows only when neither image loaded; a thumbnail alone counts as success.
        Message.Text = Shot.Source == null ? "Couldn't load this screenshot." : "";
    }
}
