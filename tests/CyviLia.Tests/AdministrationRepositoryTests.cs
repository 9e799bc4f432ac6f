/*
 * Tests SambaAdministrationRepository against a fresh PosSeed database in each test, disposed when
 * the test ends. The tests cover waiter and administrator PIN checks, user creation and update
 * with their validation, and a single start and end of a work period.
 */
using CyviLia.App.Models;
using CyviLia.App.Services;

namespace CyviLia.Tests;

public sealed class AdministrationRepositoryTests
{
    [Fact]
    public async Task LogsAWaiterInByPinAndVerifiesOnlyAnAdministratorPin()
    {
        using var seed = new PosSeed();
        var repository = new SambaAdministrationRepository(seed.Db.Settings);

        // The result is a record, so every field must match. PIN 1111 is the seeded Ali with the
        // waiter role "Garson".
        Assert.Equal(new WaiterLoginResult(seed.Ali, "Ali", seed.WaiterRole, "Garson", false), await repository.VerifyWaiterPinAsync("1111", default));
        // Neither an unknown PIN nor a blank one throws. Both give null.
        Assert.Null(await repository.VerifyWaiterPinAsync("9999", default));
        Assert.Null(await repository.VerifyWaiterPinAsync(" ", default));
        // Ali's waiter PIN does not pass the administrator check, while 1234 does.
        Assert.True(await repository.VerifyAdministratorPinAsync("1234", default));
        Assert.False(await repository.VerifyAdministratorPinAsync("1111", default));
    }

    [Fact]
    public async Task CreatesAndUpdatesUsersAndRefusesBadInputAndATakenPin()
    {
        using var seed = new PosSeed();
        var repository = new SambaAdministrationRepository(seed.Db.Settings);
        var admin = (await repository.LoadRolesAsync(default)).Single(role => role.IsAdmin);

        // The name is given with spaces around it, and the row checked below shows it stored
        // trimmed as "Nigar".
        var id = await repository.CreateUserAsync(new UserAccountCreateDraft(" Nigar ", "0042", seed.WaiterRole), default);
        await repository.UpdateUserAsync(new UserAccountUpdateDraft(id, "0043", admin.Id), default);

        Assert.Contains(new UserAccountRow(id, "Nigar", "0043", admin.Id, "Admin"), await repository.LoadUsersAsync(default));
        // A blank name, a PIN with a non-digit and the unknown role 999 are refused with
        // ArgumentException. PINs already held by seeded users are refused with
        // InvalidOperationException, both on create and on update.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.CreateUserAsync(new UserAccountCreateDraft(" ", "5555", seed.WaiterRole), default));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.CreateUserAsync(new UserAccountCreateDraft("Aysel", "12a", seed.WaiterRole), default));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.CreateUserAsync(new UserAccountCreateDraft("Aysel", "5555", 999), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.CreateUserAsync(new UserAccountCreateDraft("Aysel", "1111", seed.WaiterRole), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateUserAsync(new UserAccountUpdateDraft(id, "2222", admin.Id), default));
        // Four users in total means the seeded users plus Nigar, so none of the refused calls
        // inserted a row.
        Assert.Equal(4, (await repository.LoadUsersAsync(default)).Count);
    }

    [Fact]
    public async Task StartsAndEndsAWorkPeriodOnceEach()
    {
        using var seed = new PosSeed();
        var repository = new SambaAdministrationRepository(seed.Db.Settings);

        // The seed has no open work period, so starting one succeeds once and a second start
        // throws.
        Assert.False((await repository.LoadWorkPeriodStatusAsync(default)).IsOpen);
        var started = await repository.StartWorkPeriodAsync(default);
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.StartWorkPeriodAsync(default));
        // SQL Server datetime keeps about 3 ms, so the end is taken clearly later than the start.
        await Task.Delay(20);
        var ended = await repository.EndWorkPeriodAsync(default);
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.EndWorkPeriodAsync(default));

        // The new period counts the seed's 2 open tickets and has no end date yet.
        Assert.Equal((true, 2, null), (started.IsOpen, started.OpenTicketCount, started.EndDate));
        // Ending keeps the period's number and start date. Only IsOpen and EndDate change.
        Assert.Equal((false, started.WorkPeriodNumber, started.StartDate), (ended.IsOpen, ended.WorkPeriodNumber, ended.StartDate));
        Assert.True(ended.EndDate > ended.StartDate);
        // Reloading the status gives back exactly the ended record.
        Assert.Equal(ended, await repository.LoadWorkPeriodStatusAsync(default));
    }
}
