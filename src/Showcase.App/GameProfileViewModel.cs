/*
 * Holds one game and builds its detail page from the profile that SyncService fetches. IsLoading
 * starts true, so the page shows its loading state until LoadAsync finishes. LoadAsync either sets
 * Profile, which re-raises every derived flag and text the page binds to, or sets Error. IsLoading
 * goes false whether or not the fetch worked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Showcase.Core.Models;
using Showcase.Core.Sync;

namespace Showcase.App;

public sealed partial class GameProfileViewModel : ObservableObject
{
    private readonly SyncService service;

    public GameProfileViewModel(SyncService service, Game game)
    {
        this.service = service;
        Game = game;
        IsLoading = true;
    }

    public Game Game { get; }
    /// <summary>
    /// Each listed name is raised when Profile changes. A new property that reads Profile must be
    /// added here, or the page won't refresh it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Achievements), nameof(ProgressText), nameof(Subtitle), nameof(ProblemsText), nameof(HasScreenshots), nameof(HasGenres), nameof(HasProblems), nameof(HasAchievements), nameof(ShowsNoDatesNote), nameof(HasNoneUnlocked), nameof(HasProfile))]
    public partial GameProfile? Profile { get; set; }
    [ObservableProperty] public partial bool IsLoading { get; set; }
    public string AchievementsTitle => Game.Platform == "psn" ? "Trophies" : "Achievements";
    public bool HasProfile => Profile != null;
    /// <summary>
    /// A comparison with a null Profile yields false rather than throwing, so these flags stay
    /// false until a profile arrives.
    /// </summary>
    public bool HasAchievements => Profile?.Achievements.Count > 0;
    /// <summary>The game has achievements, but none of them is unlocked.</summary>
    public bool HasNoneUnlocked => HasAchievements && Profile!.UnlockedCount == 0;
    public bool HasScreenshots => Profile?.Screenshots.Count > 0;
    public bool HasGenres => Profile?.Genres.Count > 0;
    public bool HasProblems => Profile?.Problems.Count > 0;
    public string ProblemsText => string.Join("\n", Profile?.Problems ?? []);
    // Shown when the achievements carry no unlock dates.
    public bool ShowsNoDatesNote => HasAchievements && !Profile!.HasUnlockDates;
    /// <summary>
    /// Blank parts are dropped, so a profile with only a developer shows just that, with no
    /// separator.
    /// </summary>
    public string Subtitle => string.Join("  ·  ", new[] { Profile?.ReleaseDate, Profile?.DeveloperText }.Where(s => !string.IsNullOrWhiteSpace(s)));
    /// <summary>
    /// Example: 1 of 3 unlocked gives "1 of 3 unlocked · 33%". With no achievements the text is
    /// empty, which also avoids dividing by zero.
    /// </summary>
    public string ProgressText => Profile is { Achievements.Count: > 0 } p
        ? $"{p.UnlockedCount} of {p.Achievements.Count} unlocked  ·  {100.0 * p.UnlockedCount / p.Achievements.Count:0}%"
        : "";

    /// <summary>The unlocked achievements, most recent first. Ties keep their list order.</summary>
    public IReadOnlyList<GameAchievement> Achievements => (Profile?.Achievements ?? [])
        .Select((a, index) => (a, index))
        .Where(x => x.a.Unlocked).OrderByDescending(x => x.a.UnlockedAt).ThenBy(x => x.index)
        .Select(x => x.a).ToList();

    [ObservableProperty] public partial string? Error { get; set; }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            Profile = await service.GetProfileAsync(Game, CancellationToken.None);
        }
        catch (Exception error) when (error is System.Net.Http.HttpRequestException or LibrarySyncException or TaskCanceledException)
        {
            // Only these three exception types become a message. Any other escapes to the caller
            // after the finally block resets IsLoading.
            Error = "Couldn't load this game's page: " + error.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
