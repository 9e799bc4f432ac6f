/*
 * Declares a startable, stoppable service with an immediate activity check and a work period
 * change notice.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface ITableActivityPushNotificationService
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync();

    Task CheckNowAsync(CancellationToken cancellationToken);

    Task NotifyWorkPeriodChangedAsync(
        WorkPeriodStatus status,
        bool isOpen,
        CancellationToken cancellationToken);
}
