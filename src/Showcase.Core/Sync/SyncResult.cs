using Showcase.Core.Models;

namespace Showcase.Core.Sync;

/// <summary>How one store's sync ended; its text is the status line.</summary>
public sealed record SyncResult(string Platform, int Count, string? Error = null)
{
    public override string ToString() => Error is null
        ? $"{Platforms.DisplayName(Platform)}: {Count:N0} games"
        : $"{Platforms.DisplayName(Platform)}: failed: {Error}";
}

/// <summary>A sync or sign-in that failed for a reason worth telling the user.</summary>
public sealed class LibrarySyncException(string message) : Exception(message);
