/*
 * Loads an XML settings file (by default the one under ProgramData) and turns it into a
 * connection-settings record. Read requires a ConnectionString element under the root. Missing or
 * invalid messaging host and port values fall back to a local default. The SQL string always gets
 * TrustServerCertificate, and gets Encrypt=false only when it doesn't set Encrypt itself. The
 * record carries the working connection string and a separate copy with the password masked.
 */
using CyviLia.App.Models;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.IO;
using System.Xml.Linq;

namespace CyviLia.App.Services;

public sealed class SambaSettingsService : ISambaSettingsService
{
    public const string DefaultSettingsPath = @"C:\ProgramData\SambaPOS\SambaPOS5\SambaSettings.txt";

    private readonly string _settingsPath;

    /// <summary>
    /// The path is only stored here; the file is first touched in Read, so a wrong path fails
    /// there.
    /// </summary>
    public SambaSettingsService(string settingsPath = DefaultSettingsPath)
    {
        _settingsPath = settingsPath;
    }

    public SambaConnectionSettings Read()
    {
        // Checking first makes a missing file throw FileNotFoundException carrying the path.
        if (!File.Exists(_settingsPath))
        {
            throw new FileNotFoundException("Ayar faylı tapılmadı.", _settingsPath);
        }

        var document = XDocument.Load(_settingsPath);
        // Null propagation means a missing root or element yields null instead of throwing; every
        // value is read from a direct child of the root.
        var serverConnectionString = document.Root?.Element("ConnectionString")?.Value;
        var terminalName = document.Root?.Element("TerminalName")?.Value?.Trim() ?? string.Empty;
        var configuredMessagingHost = document.Root?.Element("MessagingServerName")?.Value?.Trim();
        var messagingHost = string.IsNullOrWhiteSpace(configuredMessagingHost)
            ? "http://127.0.0.1"
            : configuredMessagingHost;
        var configuredMessagingPort = document.Root?.Element("MessagingServerPort")?.Value?.Trim();
        // The port must parse and lie in 1–65535, so "0", "70000" or "abc" all become 9000.
        var messagingPort = int.TryParse(configuredMessagingPort, out var parsedPort) && parsedPort > 0 && parsedPort <= 65535
            ? parsedPort
            : 9000;

        if (string.IsNullOrWhiteSpace(serverConnectionString))
        {
            throw new InvalidOperationException("Ayar faylında bağlantı məlumatı tapılmadı.");
        }

        var serverBuilder = new SqlConnectionStringBuilder(serverConnectionString);
        serverBuilder["TrustServerCertificate"] = true;
        // ShouldSerialize is true only if the parsed string set Encrypt, so an explicit value is
        // kept.
        if (!serverBuilder.ShouldSerialize("Encrypt"))
        {
            serverBuilder["Encrypt"] = false;
        }

        // Masking acts on this separate builder, so the returned ConnectionString keeps the real
        // password.
        var sanitizedBuilder = new SqlConnectionStringBuilder(serverBuilder.ConnectionString);
        if (!string.IsNullOrEmpty(sanitizedBuilder.Password))
        {
            sanitizedBuilder.Password = "********";
        }

        return new SambaConnectionSettings(
            _settingsPath,
            serverBuilder.DataSource,
            serverBuilder.InitialCatalog,
            serverBuilder.UserID,
            serverBuilder.ConnectionString,
            sanitizedBuilder.ConnectionString,
            terminalName,
            messagingHost,
            messagingPort);
    }
}
