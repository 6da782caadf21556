using System.Text.Json;

namespace Showcase.Core.Storage;

/// <summary>Reads and writes <see cref="AppSettings"/> as a JSON file.</summary>
public sealed class SettingsStore(string path)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    // One writer at a time, so two quick updates cannot lose each other's change.
    private readonly Lock _gate = new();

    /// <summary>The saved settings, or defaults when nothing has been saved yet.</summary>
    public AppSettings Load()
    {
        lock (_gate)
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new()
                : new();
        }
    }

    /// <summary>Loads the settings, applies the change and saves them.</summary>
    public void Update(Action<AppSettings> change)
    {
        lock (_gate)
        {
            AppSettings settings = Load();
            change(settings);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));
        }
    }
}
