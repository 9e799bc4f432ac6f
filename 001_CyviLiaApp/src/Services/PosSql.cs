/*
 * Wraps one SqlConnection, opened through SambaDatabase, and an optional transaction for a single
 * repository call. Every command it builds is bound to both, so all reads and writes of one
 * instance run inside that transaction. A caller that asked for a transaction must call
 * CommitAsync before disposal for its changes to persist.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

/// <summary>
/// SambaDatabase's connection for one repository call, in a transaction when asked; P types a parameter
/// by its C# type.
/// </summary>
internal sealed class PosSql(SqlConnection connection, SqlTransaction? transaction, CancellationToken cancellationToken) : IAsyncDisposable
{
    public static async Task<PosSql> OpenAsync(ISambaSettingsService settingsService, CancellationToken cancellationToken, bool transaction = false)
    {
        var connection = await SambaDatabase.OpenAsync(settingsService, cancellationToken);
        // Passing transaction as true starts the transaction at once; false leaves Transaction
        // null.
        return new(connection, transaction ? (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken) : null, cancellationToken);
    }

    public SqlConnection Connection => connection;

    public SqlTransaction? Transaction => transaction;

    public static SqlParameter P(string name, int? value) => P(name, SqlDbType.Int, value);
    public static SqlParameter P(string name, string? value) => P(name, SqlDbType.NVarChar, value);
    public static SqlParameter P(string name, decimal? value) => P(name, SqlDbType.Decimal, value);
    public static SqlParameter P(string name, bool value) => P(name, SqlDbType.Bit, value);
    public static SqlParameter P(string name, DateTime? value) => P(name, SqlDbType.DateTime, value);
    /// <summary>
    /// Null becomes DBNull.Value, so a null int?, string, decimal? or DateTime? binds as SQL NULL;
    /// NVarChar is bound without a size.
    /// </summary>
    private static SqlParameter P(string name, SqlDbType type, object? value) => new(name, type) { Value = value ?? DBNull.Value };

    /// <summary>
    /// NULL columns read as an empty string instead of throwing.
    /// </summary>
    public static string Text(SqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);

    public static T? Value<T>(SqlDataReader reader, int ordinal) where T : struct => reader.IsDBNull(ordinal) ? null : reader.GetFieldValue<T>(ordinal);

    /// <summary>
    /// Valid only on an instance opened with transaction set to true; otherwise transaction is
    /// null.
    /// </summary>
    public Task CommitAsync() => transaction!.CommitAsync(cancellationToken);

    public async Task<int> ExecuteAsync(string sql, params SqlParameter[] parameters)
    {
        await using var command = Command(sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Appends SELECT SCOPE_IDENTITY() to the same batch and returns the first row's value.
    /// Convert.ToInt32 is needed because that function yields a decimal, so for example 17m becomes
    /// 17.
    /// </summary>
    public async Task<int> InsertAsync(string sql, params SqlParameter[] parameters) =>
        (await QueryAsync(sql + "\nSELECT SCOPE_IDENTITY();", static r => Convert.ToInt32(r.GetValue(0)), parameters))[0];

    public async Task<List<T>> QueryAsync<T>(string sql, Func<SqlDataReader, T> read, params SqlParameter[] parameters)
    {
        await using var command = Command(sql, parameters);
        return await SambaDatabase.ReadAsync(command, read, cancellationToken);
    }

    public ValueTask DisposeAsync() => connection.DisposeAsync();

    private SqlCommand Command(string sql, SqlParameter[] parameters)
    {
        var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.AddRange(parameters);
        return command;
    }
}
