using System.Text.Json;

namespace ZenleNor.Core;

/// <summary>
/// The program's settings, kept as settings.json in the given directory.
/// </summary>
public sealed class SettingsStore(string directory)
{
    private readonly string _path = Path.Combine(directory, "settings.json");

    public PlannerSettings Load() => File.Exists(_path)
        ? JsonSerializer.Deserialize<PlannerSettings>(File.ReadAllText(_path), DataStore.Json) ?? new()
        : new();

    public void Save(PlannerSettings settings)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, DataStore.Json));
    }
}
