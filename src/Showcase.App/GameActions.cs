using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Showcase.Core.Models;

namespace Showcase.App;

/// <summary>
/// Hands a game off to the launcher or browser that fits it. Steam's protocol opens the game's
/// own page, and the other services go to their desktop client. Nothing here talks to the
/// services. These are URL protocols registered by the launchers themselves, and Process.Start
/// hands them to the shell.
/// </summary>
public static class GameActions
{
    // Ids are escaped on the way in, so a stray character can't reshape the launcher URL.
    public static string? LauncherUri(Game game) => game.Platform switch
    {
        "steam" => "steam://nav/games/details/" + Uri.EscapeDataString(game.ExternalId ?? ""),
        "gog" => "goggalaxy://openGameView/" + Uri.EscapeDataString(game.ExternalId ?? ""),
        "epic" => "com.epicgames.launcher://apps/" + Uri.EscapeDataString(game.ExternalId ?? "") + "?action=launch&silent=true",
        "xbox" when !string.IsNullOrEmpty(game.ClientId) => "msxbox://game/?productId=" + Uri.EscapeDataString(game.ClientId),
        _ => null,
    };

    /// <summary>
    /// Launchability comes only from LauncherUri, so an Xbox game without a ClientId can't launch
    /// even though LaunchLabel still gives it a label.
    /// </summary>
    public static bool CanLaunch(Game game) => LauncherUri(game) != null;

    public static string LaunchLabel(Game game) => game.Platform switch
    {
        "steam" => "Open in Steam",
        "gog" => "Open in GOG Galaxy",
        "epic" => "Open in Epic Games Launcher",
        "xbox" => "Open in the Xbox app",
        _ => "Open in launcher",
    };

    /// <summary>
    /// The copy that can open this game: the preferred one if it can, else the first copy that can.
    /// </summary>
    public static Game? Launchable(IEnumerable<Game> copies, Game? preferred = null)
        => preferred != null && CanLaunch(preferred) ? preferred : copies.FirstOrDefault(CanLaunch);

    public static void OpenInLauncher(Game game)
    {
        string? uri = LauncherUri(game);
        if (uri != null)
        {
            try
            {
                // Only Win32Exception falls back to the store page. Other exceptions from
                // Process.Start propagate to the caller.
                Open(uri);
                return;
            }
            catch (Win32Exception)
            {
                // Protocol not registered: the service's own site is the next best stop.
            }
        }
        // This is reached when the platform has no launcher URI or the launch failed.
        OpenStorePage(game);
    }

    public static void OpenStorePage(Game game)
    {
        // When there is no store URL, nothing opens and no error is raised.
        if (game.StoreUrl is string url)
        {
            Open(url);
        }
    }

    /// <summary>
    /// URLs and launcher protocols need the shell. Without UseShellExecute, .NET tries to run the
    /// target as a program file.
    /// </summary>
    public static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
}
