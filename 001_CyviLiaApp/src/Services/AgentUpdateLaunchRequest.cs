/*
 * Immutable record carrying what an updater launch needs: paths, agent process id, version,
 * download URL and restart arguments.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;

namespace CyviLia.App.Services;

/// <summary>
/// As a positional record, its equality compares all seven values.
/// </summary>
public sealed record AgentUpdateLaunchRequest(
    string UpdaterPath,
    string TargetDirectory,
    string AgentExecutableName,
    int AgentProcessId,
    string Version,
    string DownloadUrl,
    string RestartArguments);
