/*
 * The outcome of an agent update check: a status, the versions known at that point, and, for the
 * missing-version, missing-updater and error cases, a message for the window. Each status has its
 * own factory, so which fields a status fills stays consistent.
 */
namespace CyviLia.App.Services;

public enum AgentUpdateCheckStatus
{
    InProgress,
    LatestVersionMissing,
    UpToDate,
    UpdaterMissing,
    UpdateStarted,
    Error
}

/// <summary>
/// Message carries the reason the window shows for a check that could not update.
/// </summary>
public sealed record AgentUpdateCheckResult(
    AgentUpdateCheckStatus Status,
    string? CurrentVersion,
    string? LatestVersion,
    string? Message)
{
    /// <summary>
    /// A check still running carries no versions and no message.
    /// </summary>
    public static AgentUpdateCheckResult InProgress() =>
        new(AgentUpdateCheckStatus.InProgress, null, null, null);

    public static AgentUpdateCheckResult LatestVersionMissing(string currentVersion) =>
        new(AgentUpdateCheckStatus.LatestVersionMissing, currentVersion, null, "Son versiya melumati tapilmadi.");

    public static AgentUpdateCheckResult UpToDate(string currentVersion, string latestVersion) =>
        new(AgentUpdateCheckStatus.UpToDate, currentVersion, latestVersion, null);

    /// <summary>
    /// The message names both the new version and the path where the updater was looked for.
    /// </summary>
    public static AgentUpdateCheckResult UpdaterMissing(string currentVersion, string latestVersion, string updaterPath) =>
        new(AgentUpdateCheckStatus.UpdaterMissing, currentVersion, latestVersion, $"Yeni versiya {latestVersion} var, amma yenileme proqrami tapilmadi: {updaterPath}");

    public static AgentUpdateCheckResult UpdateStarted(string currentVersion, string latestVersion) =>
        new(AgentUpdateCheckStatus.UpdateStarted, currentVersion, latestVersion, null);

    /// <summary>
    /// The caller's message is wrapped in a fixed prefix, and latestVersion may be null.
    /// </summary>
    public static AgentUpdateCheckResult Error(string currentVersion, string? latestVersion, string message) =>
        new(AgentUpdateCheckStatus.Error, currentVersion, latestVersion, $"Versiya yoxlamasi alinmadi: {message}");
}
