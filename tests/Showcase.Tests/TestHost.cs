/*
 * Before any test runs, an in-process store server is started on a free loopback port, and its
 * address is placed in an environment variable. NewService gives each service a new temporary data
 * folder and replaces unset callbacks with ones that return null. The SyncAsync extension syncs
 * one named platform with no progress output and no cancellation.
 */
using System.Runtime.CompilerServices;
using Showcase.Core.Steam;
using Showcase.Core.Sync;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Showcase.Tests;

/// <summary>Starts the store stand-in once and builds SyncServices as the app does, each on a fresh data folder.</summary>
public static class TestHost
{
    [ModuleInitializer]
    internal static void StartStandIn()
    {
        // Port 0 makes the OS choose a free port, so the real address exists only after start.
        var app = StandIn.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("SHOWCASE_STORE_HOST", app.Urls.First());
    }

    public static SyncService NewService(
        Func<CancellationToken, Task<SteamWebToken?>>? webToken = null,
        Func<CancellationToken, Task<string?>>? epicWebCode = null,
        Func<CancellationToken, Task<string?>>? psnWebCode = null,
        Func<CancellationToken, Task<string?>>? xboxWebCode = null,
        Func<int, CancellationToken, Task<string?>>? nintendoPage = null)
    {
        // The data folder is an environment variable shared by the whole process, so parallel
        // tests would race over it; the assembly attribute turns parallel runs off.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("showcase-test").FullName);
        Func<CancellationToken, Task<string?>> none = _ => Task.FromResult<string?>(null);
        return new SyncService(webToken ?? (_ => Task.FromResult<SteamWebToken?>(null)), epicWebCode ?? none,
            psnWebCode ?? none, xboxWebCode ?? none, nintendoPage ?? ((_, _) => Task.FromResult<string?>(null)));
    }

    /// <summary>
    /// A Progress with no handler, so any report is dropped.
    /// </summary>
    public static readonly IProgress<string> NoProgress = new Progress<string>();

    public static Task<SyncResult> SyncAsync(this SyncService service, string platform) =>
        service.SyncAsync(service.Provider(platform), NoProgress, CancellationToken.None);
}
