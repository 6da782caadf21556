/*
 * Keeps the library in a SQLite file with two tables: Games, keyed by (Platform, ExternalId), and
 * Syncs, which holds each platform's last successful sync time. Both tables are created on
 * construction if missing. Each public method opens its own connection and disposes of it, so no
 * connection lives between calls. Writes go through Command and Execute with named parameters.
 * Upsert's INSERT OR REPLACE serves both the physical copies and the synced games. Times are
 * stored as round-trip "o" strings and parsed back with the invariant culture.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Showcase.Core.Models;

namespace Showcase.Core.Storage;

/// <summary>
/// The local library: every store's games and the physical copies, one row per
/// (Platform, ExternalId), plus the time of each platform's last good sync.
/// </summary>
public sealed class LibraryStore
{
    /// <summary>
    /// GetGames reads these columns by index 0 to 12, and Upsert's VALUES list follows the same
    /// order, so all three must change together.
    /// </summary>
    private const string Columns =
        "Platform, ExternalId, Title, ImageUrl, PosterUrl, StoreUrl, OperatingSystems, AchievementsUnlocked, " +
        "AchievementsTotal, ClientId, Console, IsHidden, FirstSeen";

    private readonly string _connectionString;

    public LibraryStore(string path)
    {
        // The path must include a folder part, which is created if needed before SQLite opens the
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        using SqliteConnection db = Open();
        // CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so columns added here do
        // not reach a database file that already has the table.
        Execute(db, null, """
            CREATE TABLE IF NOT EXISTS Games (
                Platform TEXT NOT NULL, ExternalId TEXT NOT NULL, Title TEXT NOT NULL,
                ImageUrl TEXT, PosterUrl TEXT, StoreUrl TEXT, OperatingSystems TEXT,
                AchievementsUnlocked INTEGER, AchievementsTotal INTEGER, ClientId TEXT, Console TEXT,
                IsHidden INTEGER NOT NULL DEFAULT 0, FirstSeen TEXT NOT NULL,
                PRIMARY KEY (Platform, ExternalId));
            CREATE TABLE IF NOT EXISTS Syncs (Platform TEXT PRIMARY KEY, LastSuccess TEXT NOT NULL);
            """);
    }

    /// <summary>Every game in the library, hidden ones included.</summary>
    public IReadOnlyList<Game> GetGames()
    {
        using SqliteConnection db = Open();
        using SqliteCommand cmd = Command(db, null, $"SELECT {Columns} FROM Games ORDER BY Title");
        using SqliteDataReader r = cmd.ExecuteReader();
        List<Game> games = [];
        while (r.Read())
        {
            // Achievement counts stored as NULL come back as null, and the stored IsHidden integer
            // is nonzero for hidden games.
            games.Add(new Game
            {
                Platform = r.GetString(0),
                ExternalId = r.GetString(1),
                Title = r.GetString(2),
                ImageUrl = Text(r, 3),
                PosterUrl = Text(r, 4),
                StoreUrl = Text(r, 5),
                OperatingSystems = Text(r, 6),
                AchievementsUnlocked = r.IsDBNull(7) ? null : r.GetInt32(7),
                AchievementsTotal = r.IsDBNull(8) ? null : r.GetInt32(8),
                ClientId = Text(r, 9),
                Console = Text(r, 10),
                IsHidden = r.GetInt64(11) != 0,
                FirstSeen = DateTimeOffset.Parse(r.GetString(12), CultureInfo.InvariantCulture),
            });
        }
        return games;
    }

    /// <summary>When each platform last synced without failing.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> GetLastSuccessfulSyncs()
    {
        using SqliteConnection db = Open();
        using SqliteCommand cmd = Command(db, null, "SELECT Platform, LastSuccess FROM Syncs");
        using SqliteDataReader r = cmd.ExecuteReader();
        // Platform is the Syncs primary key, so each platform appears at most once.
        Dictionary<string, DateTimeOffset> last = [];
        while (r.Read()) last[r.GetString(0)] = DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture);
        return last;
    }

    public void SetHidden(string platform, string externalId, bool hidden)
    {
        using SqliteConnection db = Open();
        // An id that matches no row changes nothing.
        Execute(db, null, "UPDATE Games SET IsHidden = $hidden WHERE Platform = $platform AND ExternalId = $id",
            ("$hidden", hidden), ("$platform", platform), ("$id", externalId));
    }

    /// <summary>Adds a physical copy, or updates it when it is already stored.</summary>
    public void SaveManualGame(Game game)
    {
        using SqliteConnection db = Open();
        // INSERT OR REPLACE rewrites the whole row, so IsHidden and FirstSeen come from the game
        // passed in.
        Upsert(db, null, game);
    }

    /// <summary>Removes a physical copy; a store's game with the same id is left alone.</summary>
    public void DeleteManualGame(string externalId)
    {
        using SqliteConnection db = Open();
        // The platform condition limits the delete to physical copies.
        Execute(db, null, "DELETE FROM Games WHERE Platform = $platform AND ExternalId = $id",
            ("$platform", Platforms.Physical), ("$id", externalId));
    }

    /// <summary>
    /// Keeps a platform's freshly fetched games and records the sync time: a new game is first seen
    /// now, a known one keeps its hidden flag and first-seen time, one the store no longer lists goes.
    /// </summary>
    public void ReplacePlatformGames(string platform, IReadOnlyList<Game> games, DateTimeOffset syncedAt)
    {
        // The existing hidden flags and first-seen times are read first, through GetGames on a
        // separate connection, because the delete below removes those rows.
        Dictionary<string, (bool Hidden, DateTimeOffset FirstSeen)> known = GetGames()
            .Where(g => g.Platform == platform)
            .ToDictionary(g => g.ExternalId, g => (g.IsHidden, g.FirstSeen));
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction();
        // Every row of the platform is deleted and the fetched games are inserted again, so a game
        // the store no longer lists disappears.
        Execute(db, tx, "DELETE FROM Games WHERE Platform = $platform", ("$platform", platform));
        foreach (Game game in games)
        {
            (game.IsHidden, game.FirstSeen) = known.TryGetValue(game.ExternalId, out var was) ? was : (false, syncedAt);
            // If an id appears twice in the list, the later game replaces the earlier row.
            Upsert(db, tx, game);
        }
        // Replaces the platform's previous sync time.
        Execute(db, tx, "INSERT OR REPLACE INTO Syncs (Platform, LastSuccess) VALUES ($platform, $at)",
            ("$platform", platform), ("$at", syncedAt.ToString("o")));
        // An exception before this point disposes the transaction without committing, which rolls
        // back both the delete and the sync time.
        tx.Commit();
    }

    private static void Upsert(SqliteConnection db, SqliteTransaction? tx, Game g) => Execute(db, tx,
        $"INSERT OR REPLACE INTO Games ({Columns}) VALUES ($p, $id, $title, $image, $poster, $store, $os, $unlocked, $total, $client, $console, $hidden, $seen)",
        ("$p", g.Platform), ("$id", g.ExternalId), ("$title", g.Title), ("$image", g.ImageUrl), ("$poster", g.PosterUrl),
        ("$store", g.StoreUrl), ("$os", g.OperatingSystems), ("$unlocked", g.AchievementsUnlocked),
        ("$total", g.AchievementsTotal), ("$client", g.ClientId), ("$console", g.Console), ("$hidden", g.IsHidden),
        ("$seen", g.FirstSeen.ToString("o")));

    private SqliteConnection Open()
    {
        var db = new SqliteConnection(_connectionString);
        db.Open();
        return db;
    }

    /// <summary>
    /// A null value is bound as DBNull, so it is stored as SQL NULL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        SqliteCommand cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private static void Execute(SqliteConnection db, SqliteTransaction? tx, string sql, params (string, object?)[] values)
    {
        using SqliteCommand cmd = Command(db, tx, sql, values);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps a NULL column to a null string.
    /// </summary>
    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
}
