/*
 * Periodically checks a remote JSON version manifest and, when it lists a newer version than the
 * running assembly, starts a separate updater process and hands control to a caller-supplied
 * shutdown callback. Start runs a background loop that waits an initial delay and then calls
 * CheckAndLaunchUpdateAsync on a fixed interval, and CheckNowAsync runs the same check on demand.
 * Both paths share _checkLock and _updateStarted, so only one check runs at a time and no further
 * check proceeds once an updater has been launched. Settings are read once in the constructor from
 * the first settings file that loads, with built-in defaults otherwise.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace CyviLia.App.Services;

public sealed class AgentUpdateService : IDisposable
{
    private const string DefaultAppKey = "selviro_restoran_agent";
    private const string DefaultVersionsUrl = "https://updates.example/versions.json";
    private const string DefaultDownloadUrlTemplate = "https://updates.example/restoranupdateragent/CyviLiaupdate.zip?v={version}";
    private const string UpdaterExecutableName = "SelviroRestoranUpdater.exe";
    private const string AgentExecutableName = "CyviLia.exe";
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Floors the loop's wait between checks, so a configured interval of 0.5 hours still waits 1
    /// hour.
    /// </summary>
    private static readonly TimeSpan MinimumCheckInterval = TimeSpan.FromHours(1);

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Acquired with a zero timeout, so an overlapping check returns InProgress at once instead of
    /// queueing behind the running one.
    /// </summary>
    private readonly SemaphoreSlim _checkLock = new(1, 1);
    private readonly IAgentLogService _logService;
    private readonly AgentUpdateSettings _settings;
    private Task? _worker;
    private bool _disposed;
    /// <summary>
    /// Stays true after the lock is released, so every later check returns InProgress; only the
    /// failure path resets it.
    /// </summary>
    private bool _updateStarted;

    public AgentUpdateService(IAgentLogService logService)
    {
        _logService = logService;
        _settings = AgentUpdateSettings.Load();
    }

    /// <summary>
    /// Calling this again, or calling it with updates disabled in settings, does nothing, so at
    /// most one background loop exists per instance.
    /// </summary>
    public void Start(Func<AgentUpdateLaunchRequest, Task> shutdownForUpdateAsync)
    {
        ThrowIfDisposed();
        if (!_settings.Enabled || _worker is not null)
        {
            return;
        }

        // CancellationToken.None lets the task always be scheduled; cancellation is observed
        // inside RunAsync through _cancellation.Token instead.
        _worker = Task.Run(() => RunAsync(shutdownForUpdateAsync, _cancellation.Token), CancellationToken.None);
    }

    /// <summary>
    /// Cancels the loop's token before disposing the resources it uses, but does not wait for
    /// _worker to finish.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cancellation.Cancel();
        _cancellation.Dispose();
        _httpClient.Dispose();
        _checkLock.Dispose();
    }

    private async Task RunAsync(Func<AgentUpdateLaunchRequest, Task> shutdownForUpdateAsync, CancellationToken cancellationToken)
    {
        try
        {
            // A cancelled delay throws OperationCanceledException, which the empty catch below
            // swallows so the loop ends quietly on Dispose.
            await Task.Delay(InitialDelay, cancellationToken).ConfigureAwait(false);

            while (!cancellationToken.IsCancellationRequested)
            {
                // The check result is ignored here; failures are already logged inside the check.
                await CheckAndLaunchUpdateAsync(shutdownForUpdateAsync, cancellationToken).ConfigureAwait(false);
                await Task.Delay(_settings.CheckInterval < MinimumCheckInterval ? MinimumCheckInterval : _settings.CheckInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Returns InProgress when the background loop currently holds the lock or an update was
    /// already launched.
    /// </summary>
    public Task<AgentUpdateCheckResult> CheckNowAsync(
        Func<AgentUpdateLaunchRequest, Task> shutdownForUpdateAsync,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return CheckAndLaunchUpdateAsync(shutdownForUpdateAsync, cancellationToken);
    }

    private async Task<AgentUpdateCheckResult> CheckAndLaunchUpdateAsync(Func<AgentUpdateLaunchRequest, Task> shutdownForUpdateAsync, CancellationToken cancellationToken)
    {
        // The lock is taken before the try block, so the finally only ever releases a lock this
        // call acquired; an already cancelled token makes WaitAsync throw here, outside the catch.
        if (_updateStarted || !await _checkLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return AgentUpdateCheckResult.InProgress();
        }

        // Read before the try so the Error result can still report it.
        var currentVersion = GetCurrentVersion();
        string? latestVersion = null;

        try
        {
            latestVersion = await LoadLatestVersionAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                return AgentUpdateCheckResult.LatestVersionMissing(currentVersion);
            }

            // Launches only when the listed version is strictly newer: "1.2.10" against "1.2.9"
            // compares 10 with 9 and proceeds, while "1.2" against "1.2.0" is equal and counts as
            // up to date.
            if (CompareVersions(latestVersion, currentVersion) <= 0)
            {
                return AgentUpdateCheckResult.UpToDate(currentVersion, latestVersion);
            }

            // The updater must sit in the application's base directory next to the agent
            // executable.
            var updaterPath = Path.Combine(AppContext.BaseDirectory, UpdaterExecutableName);
            if (!File.Exists(updaterPath))
            {
                await _logService.WarningAsync(
                    "system",
                    "updater.missing",
                    "Updater executable was not found next to the agent.",
                    new { updaterPath, currentVersion, latestVersion },
                    cancellationToken).ConfigureAwait(false);
                return AgentUpdateCheckResult.UpdaterMissing(currentVersion, latestVersion, updaterPath);
            }

            var downloadUrl = BuildDownloadUrl(latestVersion);
            var request = new AgentUpdateLaunchRequest(
                updaterPath,
                AppContext.BaseDirectory,
                AgentExecutableName,
                Process.GetCurrentProcess().Id,
                latestVersion,
                downloadUrl,
                "--tray");

            // Set before launching so that any check starting after the lock is released sees an
            // update in progress.
            _updateStarted = true;
            LaunchUpdater(request);

            await _logService.InfoAsync(
                "system",
                "updater.launched",
                "Agent updater launched.",
                new { currentVersion, latestVersion, downloadUrl },
                cancellationToken).ConfigureAwait(false);

            // Awaited last; if the callback throws, the catch resets the flag and returns Error
            // even though the updater process has already started.
            await shutdownForUpdateAsync(request).ConfigureAwait(false);
            return AgentUpdateCheckResult.UpdateStarted(currentVersion, latestVersion);
        }
        catch (Exception ex)
        {
            // Clearing the flag lets a later check retry after any failure, including a
            // non-success HTTP status or malformed JSON.
            _updateStarted = false;
            await _logService.ErrorAsync(
                "system",
                "updater.check-failed",
                "Agent update check failed.",
                ex,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            return AgentUpdateCheckResult.Error(currentVersion, latestVersion, ex.Message);
        }
        finally
        {
            try
            {
                _checkLock.Release();
            }
            catch (ObjectDisposedException)
            {
                // Dispose ran while this check was under way.
            }
        }
    }

    /// <summary>
    /// Expects a root object with apps, then a property named by AppKey, then latestVersion; any
    /// missing level yields null, and a non-success status throws for the caller to catch.
    /// </summary>
    private async Task<string?> LoadLatestVersionAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(_settings.VersionsUrl, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

        if (!document.RootElement.TryGetProperty("apps", out var apps) ||
            !apps.TryGetProperty(_settings.AppKey, out var app) ||
            !app.TryGetProperty("latestVersion", out var latestVersion))
        {
            return null;
        }

        // Returns null for a JSON null and throws for a non-string value, which the caller reports
        // as an error.
        return latestVersion.GetString();
    }

    /// <summary>
    /// Both placeholders are matched case-insensitively and their values URL-escaped, so "2.0 beta"
    /// becomes "2.0%20beta"; a template without placeholders comes back unchanged.
    /// </summary>
    private string BuildDownloadUrl(string version)
    {
        var escapedVersion = Uri.EscapeDataString(version);
        return _settings.DownloadUrlTemplate
            .Replace("{version}", escapedVersion, StringComparison.OrdinalIgnoreCase)
            .Replace("{appKey}", Uri.EscapeDataString(_settings.AppKey), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts the updater through the shell without waiting for it, passing the target directory,
    /// the agent executable name, the current process id, the version, the download URL and restart
    /// arguments as one command line.
    /// </summary>
    private static void LaunchUpdater(AgentUpdateLaunchRequest request)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = request.UpdaterPath,
            WorkingDirectory = request.TargetDirectory,
            UseShellExecute = true,
            Arguments = string.Join(" ", new[]
            {
                "--target-dir", Quote(request.TargetDirectory),
                "--agent-exe", Quote(request.AgentExecutableName),
                "--agent-pid", request.AgentProcessId.ToString(CultureInfo.InvariantCulture),
                "--version", Quote(request.Version),
                "--download-url", Quote(request.DownloadUrl),
                "--restart-args", Quote(request.RestartArguments)
            })
        };

        Process.Start(startInfo);
    }

    /// <summary>
    /// Prefers the informational version and drops any "+" build metadata, falling back to the
    /// assembly version.
    /// </summary>
    private static string GetCurrentVersion()
    {
        var assembly = typeof(AgentUpdateService).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = string.IsNullOrWhiteSpace(informational) ? assembly.GetName().Version?.ToString() : informational;
        version = version?.Split('+', 2)[0].Trim();

        if (string.IsNullOrWhiteSpace(version))
        {
            // "0.0.0" compares lower than any listed version with a nonzero part, so an unreadable
            // version makes the check offer an update.
            return "0.0.0";
        }

        while (version.EndsWith(".0", StringComparison.Ordinal) && version.Count(ch => ch == '.') > 1)
        {
            version = version[..^2];
        }

        return version;
    }

    private static int CompareVersions(string left, string right)
    {
        var leftParts = ParseVersionParts(left);
        var rightParts = ParseVersionParts(right);
        var max = Math.Max(leftParts.Length, rightParts.Length);

        for (var index = 0; index < max; index++)
        {
            var leftValue = index < leftParts.Length ? leftParts[index] : 0;
            var rightValue = index < rightParts.Length ? rightParts[index] : 0;
            var compare = leftValue.CompareTo(rightValue);
            if (compare != 0)
            {
                return compare;
            }
        }

        return 0;
    }

    /// <summary>
    /// Drops "+" metadata and "-" suffixes, then parses each dot-separated part, with unparsable
    /// parts becoming 0: "1.3.0-beta+abc" gives [1,3,0] and "1.x" gives [1,0], so a prerelease ties
    /// with its release.
    /// </summary>
    private static int[] ParseVersionParts(string version)
    {
        return version
            .Split('+', 2)[0]
            .Split('-', 2)[0]
            .Trim()
            .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0)
            .ToArray();
    }

    /// <summary>
    /// Under Windows command-line parsing, a backslash run right before the closing quote would
    /// escape it, so trailing backslashes are doubled: C:\App\ becomes "C:\App\\".
    /// </summary>
    private static string Quote(string value)
    {
        var escaped = value.Replace("\"", "\\\"", StringComparison.Ordinal);
        var trailingBackslashes = escaped.Length - escaped.TrimEnd('\\').Length;
        return "\"" + escaped + new string('\\', trailingBackslashes) + "\"";
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AgentUpdateService));
        }
    }

    /// <summary>
    /// Property initializers hold the defaults used when no settings file loads.
    /// </summary>
    private sealed record AgentUpdateSettings
    {
        public bool Enabled { get; init; } = true;
        public string AppKey { get; init; } = DefaultAppKey;
        public string VersionsUrl { get; init; } = DefaultVersionsUrl;
        public string DownloadUrlTemplate { get; init; } = DefaultDownloadUrlTemplate;
        public TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(2);

        /// <summary>
        /// The first path that yields settings wins; a missing or unparsable file falls through to
        /// the next path.
        /// </summary>
        public static AgentUpdateSettings Load()
        {
            foreach (var path in GetSettingsPaths())
            {
                var loaded = TryLoad(path);
                if (loaded is not null)
                {
                    return loaded.Normalize();
                }
            }

            return new AgentUpdateSettings();
        }

        /// <summary>
        /// Replaces blank strings with defaults and trims the rest, and turns a non-positive
        /// interval into 2 hours; Enabled is kept as loaded.
        /// </summary>
        private AgentUpdateSettings Normalize()
        {
            return this with
            {
                AppKey = string.IsNullOrWhiteSpace(AppKey) ? DefaultAppKey : AppKey.Trim(),
                VersionsUrl = string.IsNullOrWhiteSpace(VersionsUrl) ? DefaultVersionsUrl : VersionsUrl.Trim(),
                DownloadUrlTemplate = string.IsNullOrWhiteSpace(DownloadUrlTemplate) ? DefaultDownloadUrlTemplate : DownloadUrlTemplate.Trim(),
                CheckInterval = CheckInterval <= TimeSpan.Zero ? TimeSpan.FromHours(2) : CheckInterval
            };
        }

        /// <summary>
        /// Any read or parse exception yields null. Web defaults match property names
        /// case-insensitively, so "checkIntervalHours" or "CheckIntervalHours" both bind.
        /// </summary>
        private static AgentUpdateSettings? TryLoad(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var file = JsonSerializer.Deserialize<AgentUpdateSettingsFile>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));

                if (file is null)
                {
                    return null;
                }

                return new AgentUpdateSettings
                {
                    Enabled = file.Enabled ?? true,
                    AppKey = file.AppKey ?? DefaultAppKey,
                    VersionsUrl = file.VersionsUrl ?? DefaultVersionsUrl,
                    DownloadUrlTemplate = file.DownloadUrlTemplate ?? DefaultDownloadUrlTemplate,
                    CheckInterval = file.CheckIntervalHours is > 0 ? TimeSpan.FromHours(file.CheckIntervalHours.Value) : TimeSpan.FromHours(2)
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Iterated lazily, so the shared application data path is computed only when the
        /// base-directory file did not load.
        /// </summary>
        private static IEnumerable<string> GetSettingsPaths()
        {
            yield return Path.Combine(AppContext.BaseDirectory, "agent-updater-settings.json");

            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrWhiteSpace(programData))
            {
                yield return Path.Combine(programData, "SelviRo", "RestoranMenyu", "agent-updater-settings.json");
            }
        }
    }

    /// <summary>
    /// Nullable properties let a missing JSON property fall back to its default rather than to
    /// false, null or zero.
    /// </summary>
    private sealed class AgentUpdateSettingsFile
    {
        public bool? Enabled { get; set; }
        public string? AppKey { get; set; }
        public string? VersionsUrl { get; set; }
        public string? DownloadUrlTemplate { get; set; }
        public double? CheckIntervalHours { get; set; }
    }
}
