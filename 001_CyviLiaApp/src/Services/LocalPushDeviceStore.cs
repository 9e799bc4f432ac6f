/*
 * Keeps the phones' push registrations as a JSON array in one file. Each call reads the whole
 * file, changes the list and writes it all back, all under this instance's lock, so concurrent
 * calls through the same store do not interleave. Register replaces any entry with the same token,
 * keeping its first RegisteredAt, while Remove writes only when something was removed.
 */
using System.Text.Json;
using CyviLia.App.Models;

namespace CyviLia.App.Services;

/// <summary>
/// The phones' push registrations in a JSON file, one per token.
/// </summary>
public sealed class LocalPushDeviceStore : IPushDeviceStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    /// <summary>
    /// The lock is per instance and guards every read-modify-write on the file.
    /// </summary>
    private readonly object _sync = new();

    public LocalPushDeviceStore(string? path = null)
    {
        // With no path given, the file sits in the settings store's default directory.
        _path = path ?? Path.Combine(LocalServiceSettingsStore.DefaultDirectory, "push-devices.json");
    }

    /// <summary>
    /// A token registered again keeps its first RegisteredAt; the rest is replaced and LastSeen set to now.
    /// </summary>
    public Task RegisterAsync(PushDeviceRegistration registration, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var devices = Read();
            var now = DateTimeOffset.Now;
            // The old entry is read before removal so its RegisteredAt survives the replace.
            var existing = devices.Find(device => device.Token == registration.Token);
            // RemoveAll drops every entry with this token, so even duplicates collapse to the
            // single entry added next.
            devices.RemoveAll(device => device.Token == registration.Token);
            devices.Add(registration with { RegisteredAt = existing?.RegisteredAt ?? now, LastSeen = now });
            Write(devices);
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<PushDeviceRegistration>> LoadAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Each call reads the file anew and returns that fresh list.
            return Task.FromResult<IReadOnlyList<PushDeviceRegistration>>(Read());
        }
    }

    public Task RemoveTokenAsync(string token, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var devices = Read();
            // The file is rewritten only when at least one entry matched.
            if (devices.RemoveAll(device => device.Token == token) > 0)
            {
                Write(devices);
            }
        }

        return Task.CompletedTask;
    }

    private List<PushDeviceRegistration> Read()
    {
        // A missing file, or one holding JSON null, reads as an empty list.
        return File.Exists(_path)
            ? JsonSerializer.Deserialize<List<PushDeviceRegistration>>(File.ReadAllText(_path), JsonOptions) ?? []
            : [];
    }

    private void Write(List<PushDeviceRegistration> devices)
    {
        // The folder is created on first write, so the store works before the directory exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(devices, JsonOptions));
    }
}
