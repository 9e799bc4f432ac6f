/*
 * Keeps a registry of phone clients in a JSON file, keyed by the trimmed client id and compared
 * ordinally. The file is read once per instance into a cached dictionary on first use, and the
 * whole file is rewritten after each change. Every public method holds the same lock, so
 * registrations, seen-marks and listings do not interleave within one instance. RegisterSession
 * replaces any earlier entry for the id, and MarkSeen refreshes only an id that is already known.
 * LoadDevices works out the online flag from the last-seen time on each read rather than trusting
 * the stored flag.
 */
using System.Text.Json;
using CyviLia.App.Models;

namespace CyviLia.App.Services;

/// <summary>
/// The phones that use the local service, kept in a JSON file: registered with a session, marked
/// seen on each request, online while seen lately.
/// </summary>
public sealed class MobileDeviceRegistryService
{
    /// <summary>
    /// A device counts as online while its last-seen time is at most two minutes before the read;
    /// seen at 10:00:00, it is still online at 10:02:00 and offline one second later.
    /// </summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(2);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly object _sync = new();
    /// <summary>
    /// Null until the first LoadLocked call. After that it is the in-memory copy that every change
    /// writes to before the file is saved from it.
    /// </summary>
    private Dictionary<string, MobileClientDevice>? _devices;

    public MobileDeviceRegistryService(string? path = null)
    {
        _path = path ?? Path.Combine(LocalServiceSettingsStore.DefaultDirectory, "mobile-devices.json");
    }

    public MobileClientDevice RegisterSession(string clientId, string? name, MobileClientAppKind appKind, string? remoteAddress)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            throw new ArgumentException("Cihaz kimliyi bos ola bilmez.", nameof(clientId));
        }

        lock (_sync)
        {
            var devices = LoadLocked();
            var device = new MobileClientDevice(clientId.Trim(), name?.Trim() ?? string.Empty, appKind, remoteAddress ?? string.Empty, DateTimeOffset.Now, true);
            devices[device.ClientId] = device;
            SaveLocked(devices);
            return device;
        }
    }

    /// <summary>
    /// Null for a client that never registered a session.
    /// </summary>
    public MobileClientDevice? MarkSeen(string clientId, string? remoteAddress)
    {
        lock (_sync)
        {
            var devices = LoadLocked();
            if (!devices.TryGetValue(clientId.Trim(), out var device))
            {
                return null;
            }

            // A blank incoming address keeps the stored one, so a request without an address does
            // not erase it.
            device = device with
            {
                RemoteAddress = string.IsNullOrWhiteSpace(remoteAddress) ? device.RemoteAddress : remoteAddress,
                LastSeen = DateTimeOffset.Now
            };
            devices[device.ClientId] = device;
            SaveLocked(devices);
            // The saved record keeps whatever IsOnline it had; only the returned copy is marked
            // online.
            return device with { IsOnline = true };
        }
    }

    public IReadOnlyList<MobileClientDevice> LoadDevices()
    {
        lock (_sync)
        {
            var now = DateTimeOffset.Now;
            return LoadLocked().Values
                .Select(device => device with { IsOnline = now - device.LastSeen <= OnlineWindow })
                .OrderByDescending(device => device.LastSeen)
                .ToList();
        }
    }

    private Dictionary<string, MobileClientDevice> LoadLocked()
    {
        if (_devices is null)
        {
            var list = File.Exists(_path)
                ? JsonSerializer.Deserialize<List<MobileClientDevice>>(File.ReadAllText(_path), JsonOptions) ?? []
                : [];
            _devices = list.ToDictionary(device => device.ClientId, StringComparer.Ordinal);
        }

        return _devices;
    }

    private void SaveLocked(Dictionary<string, MobileClientDevice> devices)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(devices.Values, JsonOptions));
    }
}
