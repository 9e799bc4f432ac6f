/*
 * Appends diagnostic log entries as one JSON object per line into a daily file under a
 * subdirectory per group beneath a root folder. Each of the three public level methods funnels
 * into WriteAsync, which first runs an hourly cleanup that deletes log files older than two days,
 * then serializes and appends the entry. A single semaphore is shared by appending and cleanup, so
 * they never overlap within one instance. All failures, cancellation included, are swallowed, so a
 * lost entry goes unreported.
 */
using System.Text;
using System.Text.Json;

namespace CyviLia.App.Services;

public sealed class AgentLogService : IAgentLogService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };
    private readonly string _rootDirectory;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private DateTimeOffset _lastCleanup = DateTimeOffset.MinValue;

    public AgentLogService(string? rootDirectory = null)
    {
        // A null, empty or whitespace root falls back to an agent-logs folder beside the
        // application binaries.
        _rootDirectory = string.IsNullOrWhiteSpace(rootDirectory)
            ? Path.Combine(AppContext.BaseDirectory, "agent-logs")
            : rootDirectory;
    }

    public Task InfoAsync(string group, string eventName, string message, object? data = null, CancellationToken cancellationToken = default)
        => WriteAsync("INFO", group, eventName, message, null, data, cancellationToken);

    public Task WarningAsync(string group, string eventName, string message, object? data = null, CancellationToken cancellationToken = default)
        => WriteAsync("WARN", group, eventName, message, null, data, cancellationToken);

    public Task ErrorAsync(string group, string eventName, string message, Exception? exception = null, object? data = null, CancellationToken cancellationToken = default)
        => WriteAsync("ERROR", group, eventName, message, exception, data, cancellationToken);

    private async Task WriteAsync(
        string level,
        string group,
        string eventName,
        string message,
        Exception? exception,
        object? data,
        CancellationToken cancellationToken)
    {
        try
        {
            // Cleanup takes the write lock itself, so it must finish before this method acquires
            // the lock below.
            await CleanupOldLogsAsync(cancellationToken);
            var normalizedGroup = NormalizeGroup(group);
            var groupDirectory = Path.Combine(_rootDirectory, normalizedGroup);
            Directory.CreateDirectory(groupDirectory);

            var now = DateTimeOffset.Now;
            // Files are named by local date, so entries start a new file at local midnight.
            var path = Path.Combine(groupDirectory, $"{now:yyyy-MM-dd}.log");

            var entry = new AgentLogEntry(
                Timestamp: now,
                Level: level,
                Group: normalizedGroup,
                Event: eventName,
                Message: message,
                Data: data,
                Exception: exception is null ? null : AgentLogException.FromException(exception));

            // The appended newline keeps each entry on its own line, which makes the file readable
            // line by line as JSON.
            var line = JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine;

            // Only the append is locked; serialization happens outside the lock to keep the
            // critical section short.
            await _writeLock.WaitAsync(cancellationToken);
            try
            {
                await File.AppendAllTextAsync(path, line, Encoding.UTF8, cancellationToken);
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch
        {
            // Logging is diagnostic only. It must never break agent operation.
        }
    }

    private async Task CleanupOldLogsAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.Now;
        // This unlocked check skips taking the lock on most calls; it is repeated after acquiring
        // the lock because another caller may have cleaned up while this one waited.
        if (now - _lastCleanup < TimeSpan.FromHours(1))
        {
            return;
        }

        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            if (now - _lastCleanup < TimeSpan.FromHours(1))
            {
                return;
            }

            // The timestamp is set before deleting, so a failing cleanup is not retried until an
            // hour has passed.
            _lastCleanup = now;

            if (!Directory.Exists(_rootDirectory))
            {
                return;
            }

            var cutoff = now.AddDays(-2);
            foreach (var file in Directory.EnumerateFiles(_rootDirectory, "*.log", SearchOption.AllDirectories))
            {
                try
                {
                    var info = new FileInfo(file);
                    // Both sides are compared in local time; with now at 10:00 on the 5th, files
                    // last written before 10:00 on the 3rd are deleted.
                    if (info.LastWriteTime < cutoff.LocalDateTime)
                    {
                        info.Delete();
                    }
                }
                catch
                {
                    // Cleanup is best-effort.
                }
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private static string NormalizeGroup(string group)
    {
        // For example, " Chat Agent/1 " becomes "chat-agent-1", and a blank group becomes
        // "system".
        var text = string.IsNullOrWhiteSpace(group) ? "system" : group.Trim().ToLowerInvariant();
        var builder = new StringBuilder(text.Length);

        foreach (var ch in text)
        {
            builder.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '-');
        }

        return builder.Length == 0 ? "system" : builder.ToString();
    }

    private sealed record AgentLogEntry(
        DateTimeOffset Timestamp,
        string Level,
        string Group,
        string Event,
        string Message,
        object? Data,
        AgentLogException? Exception);

    private sealed record AgentLogException(string Type, string Message, string? StackTrace)
    {
        /// <summary>
        /// Falls back to the short type name when the full name is null.
        /// </summary>
        public static AgentLogException FromException(Exception exception)
            => new(exception.GetType().FullName ?? exception.GetType().Name, exception.Message, exception.StackTrace);
    }
}
