/*
 * Declares administration calls: user accounts and roles, PIN checks for administrators and
 * waiters, and reading, starting and ending the work period.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface ISambaAdministrationRepository
{
    Task<IReadOnlyList<UserAccountRow>> LoadUsersAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<UserRoleOption>> LoadRolesAsync(CancellationToken cancellationToken);

    Task<int> CreateUserAsync(UserAccountCreateDraft draft, CancellationToken cancellationToken);

    Task UpdateUserAsync(UserAccountUpdateDraft draft, CancellationToken cancellationToken);

    Task<bool> VerifyAdministratorPinAsync(string pinCode, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the administrator check, which gives a bool, this gives a nullable result, so callers
    /// must handle null.
    /// </summary>
    Task<WaiterLoginResult?> VerifyWaiterPinAsync(string pinCode, CancellationToken cancellationToken);

    Task<WorkPeriodStatus> LoadWorkPeriodStatusAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Start and end both return a WorkPeriodStatus, so a caller can use it without a separate load
    /// call.
    /// </summary>
    Task<WorkPeriodStatus> StartWorkPeriodAsync(CancellationToken cancellationToken);

    Task<WorkPeriodStatus> EndWorkPeriodAsync(CancellationToken cancellationToken);
}
