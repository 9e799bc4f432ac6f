using System.Data;
using CyviLia.App.Services;
using CyviLia.Stubs.SqlServer;
using Microsoft.Data.SqlClient;

namespace CyviLia.Tests;

/// <summary>
/// The POS database on the SQL Server stand-in: a free port, a fresh file, and a SambaSettings.txt
/// that points the first commit's settings service at it.
/// </summary>
public sealed class PosDatabase : IDisposable
{
    private readonly SqlServerStandIn _server;

    public PosDatabase()
    {
        Folder = Directory.CreateTempSubdirectory("posdb-").FullName;
        _server = SqlServerStandIn.Start(Path.Combine(Folder, "pos.db"));
        var settingsPath = Path.Combine(Folder, "SambaSettings.txt");
        // The connection string in the form the POS writes it (and the README gives it): no Encrypt,
        // no TrustServerCertificate.
        File.WriteAllText(settingsPath, $"<SambaSettings><ConnectionString>Data Source=127.0.0.1,{_server.Port};Initial Catalog=SambaPOS5;User ID=sa;Password=x</ConnectionString></SambaSettings>");
        Settings = new SambaSettingsService(settingsPath);
    }

    public SambaSettingsService Settings { get; }

    public string Folder { get; }

    /// <summary>
    /// Inserts the anonymous object's properties as one row and returns its new Id.
    /// </summary>
    public int Insert(string table, object row)
    {
        var properties = row.GetType().GetProperties();
        var sql = $"INSERT INTO {table} ({string.Join(", ", properties.Select(property => property.Name))}) " +
            $"VALUES ({string.Join(", ", properties.Select(property => "@" + property.Name))}); SELECT SCOPE_IDENTITY();";
        return Convert.ToInt32(Run(sql, row, command => command.ExecuteScalar()));
    }

    public void Execute(string sql, object? parameters = null) => Run(sql, parameters, command => command.ExecuteNonQuery());

    public T Scalar<T>(string sql, object? parameters = null)
    {
        var value = Run(sql, parameters, command => command.ExecuteScalar());
        return value is null or DBNull ? default! : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
    }

    public void Dispose()
    {
        SqlConnection.ClearAllPools();
        _server.Dispose();
        Directory.Delete(Folder, true);
    }

    private object? Run(string sql, object? parameters, Func<SqlCommand, object?> execute)
    {
        using var connection = new SqlConnection(_server.ConnectionString);
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        foreach (var property in parameters?.GetType().GetProperties() ?? [])
        {
            command.Parameters.AddWithValue("@" + property.Name, property.GetValue(parameters) ?? DBNull.Value);
        }

        return execute(command);
    }
}
