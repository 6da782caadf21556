using Showcase.Core.Models;

namespace Showcase.Core.Sync;

/// <summary>One store's library: whether it is set up, its games, and a game's profile.</summary>
public interface ILibraryProvider
{
    /// <summary>The platform key (<see cref="Platforms"/>).</summary>
    string Platform { get; }

    /// <summary>True when the store's account is set up, so a sync can run.</summary>
    bool IsConfigured { get; }

    /// <summary>Every game the account owns.</summary>
    Task<IReadOnlyList<Game>> FetchGamesAsync(CancellationToken ct);

    /// <summary>Achievements, screenshots and details of one of the store's games.</summary>
    Task<GameProfile> GetProfileAsync(Game game, CancellationToken ct);
}
