/*
 * Writes agent log entries at three levels, each under a group and an event name with an optional
 * data object; only errors also take an exception.
 */
namespace CyviLia.App.Services;

public interface IAgentLogService
{
    Task InfoAsync(string group, string eventName, string message, object? data = null, CancellationToken cancellationToken = default);

    Task WarningAsync(string group, string eventName, string message, object? data = null, CancellationToken cancellationToken = default);

    Task ErrorAsync(string group, string eventName, string message, Exception? exception = null, object? data = null, CancellationToken cancellationToken = default);
}
