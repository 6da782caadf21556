using Showcase.Core.Epic;
using Showcase.Core.Gog;
using Showcase.Core.Models;
using Showcase.Core.Nintendo;
using Showcase.Core.Psn;
using Showcase.Core.Steam;
using Showcase.Core.Storage;
using Showcase.Core.Util;
using Showcase.Core.Xbox;

namespace Showcase.Core.Sync;

/// <summary>
/// The app's one way into the core: settings, the library, the store sign-ins, syncs and profiles.
/// The delegates reach the embedded browser's sessions the user signed in with.
/// </summary>
public sealed class SyncService
{
    public SyncService(
        Func<CancellationToken, Task<SteamWebToken?>> webToken,
        Func<CancellationToken, Task<string?>> epicWebCode,
        Func<CancellationToken, Task<string?>> psnWebCode,
        Func<CancellationToken, Task<string?>> xboxWebCode,
        Func<int, CancellationToken, Task<string?>> nintendoPage)
    {
        Settings = new SettingsStore(AppPaths.SettingsPath);
        Library = new LibraryStore(AppPaths.DatabasePath);
        GogAuth = new GogAuth(Settings);
        EpicAuth = new EpicAuth(Settings, epicWebCode);
        PsnAuth = new PsnAuth(Settings, psnWebCode);
        XboxAuth = new XboxAuth(Settings, xboxWebCode);
        // In Platforms.Families order, the order the sync menu and "Sync all" use.
        Providers =
        [
            new SteamProvider(Settings, webToken),
            new GogProvider(GogAuth),
            new EpicProvider(EpicAuth),
            new PsnProvider(PsnAuth),
            new XboxProvider(XboxAuth),
            new NintendoProvider(Settings, nintendoPage),
        ];
    }

    public SettingsStore Settings { get; }
    public LibraryStore Library { get; }
    public GogAuth GogAuth { get; }
    public EpicAuth EpicAuth { get; }
    public PsnAuth PsnAuth { get; }
    public XboxAuth XboxAuth { get; }
    public IReadOnlyList<ILibraryProvider> Providers { get; }

    public ILibraryProvider Provider(string platform) => Providers.First(p => p.Platform == platform);

    /// <summary>Syncs each configured store in turn; an empty list when none is configured.</summary>
    public async Task<IReadOnlyList<SyncResult>> SyncAllAsync(IProgress<string> progress, CancellationToken ct)
    {
        List<SyncResult> results = [];
        foreach (ILibraryProvider provider in Providers.Where(p => p.IsConfigured))
            results.Add(await SyncAsync(provider, progress, ct));
        return results;
    }

    /// <summary>
    /// Fetches one store's games and stores them with the sync time. A store's refusal or a network
    /// failure or timeout becomes a failed result (no time recorded); a cancellation that
    /// <paramref name="ct"/> asked for propagates.
    /// </summary>
    public async Task<SyncResult> SyncAsync(ILibraryProvider provider, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report($"Syncing {Platforms.DisplayName(provider.Platform)}…");
        try
        {
            IReadOnlyList<Game> games = await provider.FetchGamesAsync(ct);
            Library.ReplacePlatformGames(provider.Platform, games, DateTimeOffset.UtcNow);
            return new SyncResult(provider.Platform, games.Count);
        }
        catch (Exception e) when (e is LibrarySyncException || Http.IsTransient(e, ct))
        {
            return new SyncResult(provider.Platform, 0, e.Message);
        }
    }

    /// <summary>The profile of one copy from its own store; a copy without one gets an empty profile.</summary>
    public Task<GameProfile> GetProfileAsync(Game game, CancellationToken ct = default) =>
        Providers.FirstOrDefault(p => p.Platform == game.Platform)?.GetProfileAsync(game, ct)
        ?? Task.FromResult(new GameProfile());
}
