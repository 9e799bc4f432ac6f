/*
 * Bundles database connection details, a masked connection string, the terminal name and the
 * messaging server host and port.
 */
namespace CyviLia.App.Models;

public sealed record SambaConnectionSettings(
    string SettingsPath,
    string DataSource,
    string Database,
    string UserName,
    string ConnectionString,
    string MaskedConnectionString,
    string TerminalName,
    string MessagingServerName,
    int MessagingServerPort);
