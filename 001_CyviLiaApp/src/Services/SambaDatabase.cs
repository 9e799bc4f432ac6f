/*
 * Opens connections from the settings read at each call and reads all rows of a command into a
 * list, for the repositories to share.
 */
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

/// <summary>
/// The connection and row reading that the POS repositories share.
/// </summary>
internal static class SambaDatabase
{
    public static async Task<SqlConnection> OpenAsync(ISambaSettingsService settingsService, CancellationToken cancellationToken)
    {
        var connection = new SqlConnection(settingsService.Read().ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Every row is read before returning and the reader is disposed. An empty result gives an
    /// empty list, and the command can then run again.
    /// </summary>
    public static async Task<List<T>> ReadAsync<T>(SqlCommand command, Func<SqlDataReader, T> read, CancellationToken cancellationToken)
    {
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(read(reader));
        }

        return rows;
    }
}
