using System.Text.Json;
using CyviLia.App.Models;

namespace CyviLia.App.Services;

/// <summary>
/// Keeps the agent's settings in one JSON file under the machine's program-data folder.
/// </summary>
public sealed class LocalServiceSettingsStore : ILocalServiceSettingsStore
{
    public const string DefaultDirectory = @"C:\ProgramData\SelviRo\RestoranMenyu";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The window, the service host and the push worker each load the file, so a save never
    /// overlaps a load in this process.
    /// </summary>
    private static readonly object FileSync = new();
    private readonly string _path;

    public LocalServiceSettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(DefaultDirectory, "local-service-settings.json");
    }

    public LocalServiceSettings Load()
    {
        lock (FileSync)
        {
            if (!File.Exists(_path))
            {
                return new LocalServiceSettings();
            }

            try
            {
                var settings = JsonSerializer.Deserialize<LocalServiceSettings>(File.ReadAllText(_path), JsonOptions) ?? new LocalServiceSettings();
                // A file that names the permissions as null keeps their defaults.
                settings.WaiterAgentPermissions ??= new WaiterAgentPermissions();
                return settings;
            }
            catch (JsonException exception)
            {
                throw new InvalidOperationException($"Agent ayar fayli zedelenib: {_path}", exception);
            }
        }
    }

    public void Save(LocalServiceSettings settings)
    {
        lock (FileSync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }
}
