/*
 * Declares a sender that delivers one push message to a list of registered devices.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface IPushNotificationSender
{
    bool IsConfigured { get; }

    Task SendAsync(
        PushNotificationMessage message,
        IReadOnlyList<PushDeviceRegistration> devices,
        CancellationToken cancellationToken);
}
