/*
 * Declares a store of push device registrations: add one, load them all, and remove one by its
 * token string.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface IPushDeviceStore
{
    Task RegisterAsync(PushDeviceRegistration registration, CancellationToken cancellationToken);

    Task<IReadOnlyList<PushDeviceRegistration>> LoadAsync(CancellationToken cancellationToken);

    Task RemoveTokenAsync(string token, CancellationToken cancellationToken);
}
