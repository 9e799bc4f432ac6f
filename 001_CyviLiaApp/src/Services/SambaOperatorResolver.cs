/*
 * Picks one user row to act as operator, reading through the caller's connection and open
 * transaction, and returns Id 1 named Administrator when no user exists.
 */
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

internal static class SambaOperatorResolver
{
    public static async Task<SambaOperatorUser> ResolveAdministratorAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        // CASE sorts a row named Administrator first, then by lowest Id; COALESCE keeps a null
        // Name from reaching GetString.
        const string query = @"SELECT TOP (1)
    Id,
    COALESCE(Name, N'Administrator') AS Name
FROM Users
ORDER BY
    CASE WHEN Name = N'Administrator' THEN 0 ELSE 1 END,
    Id;";

        await using var command = new SqlCommand(query, connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new SambaOperatorUser(1, "Administrator");
        }

        return new SambaOperatorUser(
            reader.GetInt32(0),
            reader.GetString(1));
    }
}
