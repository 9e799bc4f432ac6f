/*
 * Reads and writes the POS database's users, roles and work periods, each public method opening
 * its own connection through SambaDatabase.OpenAsync and disposing it on return. User writes go
 * through CreateCheckedCommandAsync, which runs a role and PIN check on a command and then swaps
 * in the caller's SQL, so the parameters set for the check are reused by the write. PIN login
 * finds a user by trimmed PIN and reads the admin flag from the user's role. Work period changes
 * read the latest period's status, refuse when it is in the wrong state, write, and read the
 * status again on the same connection.
 */
using System.Data;
using CyviLia.App.Models;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services;

public sealed class SambaAdministrationRepository : ISambaAdministrationRepository
{
    private readonly ISambaSettingsService _settingsService;

    public SambaAdministrationRepository(ISambaSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Lists every user ordered by name then id. The LEFT JOIN keeps users without a role, whose
    /// role id comes back null and role name empty, and COALESCE turns null names and PINs into
    /// empty strings so GetString never meets NULL.
    /// </summary>
    public async Task<IReadOnlyList<UserAccountRow>> LoadUsersAsync(CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        await using var command = new SqlCommand("""
SELECT u.Id, COALESCE(u.Name, N''), COALESCE(u.PinCode, N''), u.UserRole_Id, COALESCE(r.Name, N'')
FROM Users u
LEFT JOIN UserRoles r ON r.Id = u.UserRole_Id
ORDER BY u.Name, u.Id;
""", connection);
        return await SambaDatabase.ReadAsync(command, reader => new UserAccountRow(
            reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetInt32(3), reader.GetString(4)), cancellationToken);
    }

    /// <summary>
    /// A null IsAdmin counts as false, and the CAST to bit lets GetBoolean read the flag.
    /// </summary>
    public async Task<IReadOnlyList<UserRoleOption>> LoadRolesAsync(CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        await using var command = new SqlCommand(
            "SELECT Id, COALESCE(Name, N''), CAST(COALESCE(IsAdmin, 0) AS bit) FROM UserRoles ORDER BY Name, Id;", connection);
        return await SambaDatabase.ReadAsync(command, reader => new UserRoleOption(
            reader.GetInt32(0), reader.GetString(1), reader.GetBoolean(2)), cancellationToken);
    }

    public async Task<int> CreateUserAsync(UserAccountCreateDraft draft, CancellationToken cancellationToken)
    {
        // The name must be non-empty after trimming; the PIN and role are checked later in
        // CreateCheckedCommandAsync.
        var name = draft.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            throw new ArgumentException("İstifadəçi adı boş ola bilməz.");
        }

        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        // User id 0 is passed, so the PIN check counts every user whose id is not 0. After the
        // check the same command runs the INSERT and returns the new identity from SCOPE_IDENTITY.
        await using var command = await CreateCheckedCommandAsync(connection, """
INSERT INTO Users (Name, PinCode, UserRole_Id) VALUES (@name, @pinCode, @roleId);
SELECT CAST(SCOPE_IDENTITY() AS int);
""", 0, draft.PinCode, draft.RoleId, cancellationToken);
        // @name is added here because CreateCheckedCommandAsync only sets @userId, @pinCode and
        // @roleId.
        command.Parameters.Add("@name", SqlDbType.NVarChar, 4000).Value = name;
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
    }

    public async Task UpdateUserAsync(UserAccountUpdateDraft draft, CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        // Only the PIN and role change; the user's name is left as it is.
        await using var command = await CreateCheckedCommandAsync(
            connection, "UPDATE Users SET PinCode = @pinCode, UserRole_Id = @roleId WHERE Id = @userId;",
            draft.UserId, draft.PinCode, draft.RoleId, cancellationToken);
        // No affected row means no user has that id.
        if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
        {
            throw new InvalidOperationException("İstifadəçi tapılmadı.");
        }
    }

    public async Task<bool> VerifyAdministratorPinAsync(string pinCode, CancellationToken cancellationToken)
    {
        // A PIN that matches no user, or a user whose role is missing or not an admin role, yields
        // false.
        return (await VerifyWaiterPinAsync(pinCode, cancellationToken))?.IsAdmin == true;
    }

    public async Task<WaiterLoginResult?> VerifyWaiterPinAsync(string pinCode, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace PIN returns null without touching the database.
        if (string.IsNullOrWhiteSpace(pinCode))
        {
            return null;
        }

        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        await using var command = new SqlCommand("""
SELECT TOP (1) u.Id, COALESCE(u.Name, N''), u.UserRole_Id, COALESCE(r.Name, N''), CAST(COALESCE(r.IsAdmin, 0) AS bit)
FROM Users u
LEFT JOIN UserRoles r ON r.Id = u.UserRole_Id
WHERE u.PinCode = @pinCode
ORDER BY u.Id;
""", connection);
        // The PIN is trimmed before matching, so " 1234 " finds the user whose stored PIN is 1234.
        // If several users share a PIN, TOP 1 with ORDER BY Id picks the lowest id.
        command.Parameters.Add("@pinCode", SqlDbType.NVarChar, 4000).Value = pinCode.Trim();
        var rows = await SambaDatabase.ReadAsync(command, reader => new WaiterLoginResult(
            reader.GetInt32(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetInt32(2),
            reader.GetString(3), reader.GetBoolean(4)), cancellationToken);
        return rows.FirstOrDefault();
    }

    public async Task<WorkPeriodStatus> LoadWorkPeriodStatusAsync(CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        return await ReadWorkPeriodStatusAsync(connection, cancellationToken);
    }

    /// <summary>
    /// The POS writes a new period with its end equal to its start.
    /// </summary>
    public Task<WorkPeriodStatus> StartWorkPeriodAsync(CancellationToken cancellationToken) =>
        ChangeWorkPeriodAsync(false, "Is gunu artiq aciqdir.", """
INSERT INTO WorkPeriods (StartDate, EndDate, StartDescription, EndDescription, LastUpdateTime)
VALUES (@now, @now, N'', N'', @now);
""", cancellationToken);

    public Task<WorkPeriodStatus> EndWorkPeriodAsync(CancellationToken cancellationToken) =>
        ChangeWorkPeriodAsync(true, "Is gunu acilmayib.", "UPDATE WorkPeriods SET EndDate = @now, LastUpdateTime = @now WHERE Id = @id;", cancellationToken);

    private async Task<WorkPeriodStatus> ChangeWorkPeriodAsync(bool mustBeOpen, string refusal, string sql, CancellationToken cancellationToken)
    {
        await using var connection = await SambaDatabase.OpenAsync(_settingsService, cancellationToken);
        var status = await ReadWorkPeriodStatusAsync(connection, cancellationToken);
        // Starting needs the latest period closed and ending needs it open. For example, ending
        // when no period exists fails, because a missing period reads as not open.
        if (status.IsOpen != mustBeOpen)
        {
            throw new InvalidOperationException(refusal);
        }

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.Add("@now", SqlDbType.DateTime).Value = DateTime.Now;
        // The UPDATE uses @id to end the latest period; when ending, the status was open, so a
        // period exists and WorkPeriodNumber is set. The INSERT doesn't reference @id.
        command.Parameters.Add("@id", SqlDbType.Int).Value = status.WorkPeriodNumber ?? 0;
        await command.ExecuteNonQueryAsync(cancellationToken);
        // The status is read again after the write, so the caller gets the new period's id and
        // dates.
        return await ReadWorkPeriodStatusAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Refuses a PIN that is not digits or that another user holds, and an unknown role; returns
    /// the command with @userId, @pinCode and @roleId set.
    /// </summary>
    private static async Task<SqlCommand> CreateCheckedCommandAsync(
        SqlConnection connection,
        string sql,
        int userId,
        string? pinCode,
        int roleId,
        CancellationToken cancellationToken)
    {
        var pin = pinCode?.Trim() ?? string.Empty;
        // An empty PIN, or one with any character that is not an ASCII digit such as "12a4", is
        // refused before any query runs.
        if (pin.Length == 0 || !pin.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("PIN yalnız rəqəmlərdən ibarət olmalıdır.");
        }

        var command = new SqlCommand("""
SELECT
    (SELECT COUNT(*) FROM UserRoles WHERE Id = @roleId),
    (SELECT COUNT(*) FROM Users WHERE PinCode = @pinCode AND Id <> @userId);
""", connection);
        command.Parameters.Add("@userId", SqlDbType.Int).Value = userId;
        command.Parameters.Add("@pinCode", SqlDbType.NVarChar, 4000).Value = pin;
        command.Parameters.Add("@roleId", SqlDbType.Int).Value = roleId;
        // The check query has no FROM clause, so it always returns exactly one row and index 0 is
        // present.
        var counts = (await SambaDatabase.ReadAsync(command, reader => (Roles: reader.GetInt32(0), Pins: reader.GetInt32(1)), cancellationToken))[0];
        if (counts.Roles == 0)
        {
            throw new ArgumentException("Rol tapılmadı.");
        }

        if (counts.Pins > 0)
        {
            throw new InvalidOperationException("Bu PIN artıq istifadə olunur.");
        }

        // ReadAsync has already disposed its reader, so the same command can take the caller's
        // SQL. The three parameters stay attached, and the caller disposes the returned command.
        command.CommandText = sql;
        return command;
    }

    private static async Task<WorkPeriodStatus> ReadWorkPeriodStatusAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        // One command serves both queries: first the count of visible open tickets, then the
        // latest period by highest id.
        await using var command = new SqlCommand(
            $"SELECT COUNT(*) FROM Tickets t WHERE {SambaTicketSql.VisibleOpenTicketPredicate("t")};", connection);
        var openTicketCount = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
        command.CommandText = "SELECT TOP (1) Id, StartDate, EndDate FROM WorkPeriods ORDER BY Id DESC;";
        var periods = await SambaDatabase.ReadAsync(command, reader => (
            Id: reader.GetInt32(0), Start: reader.GetDateTime(1), End: reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2)), cancellationToken);
        if (periods.Count == 0)
        {
            // With no period recorded, the status is closed and carries no id or dates, only the
            // open-ticket count.
            return new WorkPeriodStatus(false, null, null, null, openTicketCount);
        }

        // A period is open while its end is missing or still equal to its start.
        var period = periods[0];
        var isOpen = period.End is null || period.End == period.Start;
        // The end date is reported only for a closed period; for an open one it is null, even when
        // the stored end equals the start.
        return new WorkPeriodStatus(isOpen, period.Id, period.Start, isOpen ? null : period.End, openTicketCount);
    }
}
