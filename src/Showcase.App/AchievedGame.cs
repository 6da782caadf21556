/*
 * Wraps a game for a bindable row that fetches its achievement profile from the sync service on
 * the first expand and keeps only unlocked achievements, newest first, with a status message when
 * none show. A failed fetch clears the loaded flag so the next expand tries again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Showcase.Core.Models;
using Showcase.Core.Sync;

namespace Showcase.App;

/// <summary>An owned game and its unlocked achievements, loaded when the row is first expanded.</summary>
public sealed partial class AchievedGame : ObservableObject
{
    private readonly SyncService _service;
    /// <summary>
    /// Set before the await, so expanding again while a fetch is in flight starts no second one.
    /// </summary>
    private bool _loaded;

    public AchievedGame(Game game, SyncService service)
    {
        _service = service;
        Game = game;
        Unlocked = Array.Empty<GameAchievement>();
    }

    public Game Game { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    public partial string? Message { get; private set; }

    public bool HasMessage => Message is not null;

    [ObservableProperty]
    public partial IReadOnlyList<GameAchievement> Unlocked { get; private set; }

    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    async partial void OnIsExpandedChanged(bool value)
    {
        // Collapsing, or expanding after a load has begun or finished, does nothing.
        if (!value || _loaded)
        {
            return;
        }

        _loaded = true;
        Message = "Loading…";

        try
        {
            var profile = await _service.GetProfileAsync(Game);
            Unlocked = profile.Achievements
                .Where(a => a.Unlocked)
                .OrderByDescending(a => a.UnlockedAt ?? DateTimeOffset.MinValue)
                .ToList();
            // With nothing unlocked, profile problems are joined by spaces: "A" and "B" show "A
            // B".
            Message = Unlocked.Count > 0
                ? null
                : profile.Problems.Count > 0
                    ? string.Join(" ", profile.Problems)
                    : "The store didn't list any unlocked achievements.";
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or LibrarySyncException or TaskCanceledException)
        {
            _loaded = false; // let the next expand retry
            Message = "Couldn't load the achievements: " + e.Message;
        }
    }
}
