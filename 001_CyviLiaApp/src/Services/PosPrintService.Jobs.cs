using CyviLia.App.Models;

namespace CyviLia.App.Services;

public sealed partial class PosPrintService : IPosPrintService
{
    private readonly ISambaSettingsService _sambaSettingsService;
    private readonly ISambaRealtimeNotifier _realtimeNotifier;
    private readonly IAgentLogService _logService;
    private readonly ILocalServiceSettingsStore _localSettingsStore;

    public PosPrintService(
        ISambaSettingsService sambaSettingsService,
        ISambaRealtimeNotifier realtimeNotifier,
        IAgentLogService logService,
        ILocalServiceSettingsStore localSettingsStore)
    {
        _sambaSettingsService = sambaSettingsService;
        _realtimeNotifier = realtimeNotifier;
        _logService = logService;
        _localSettingsStore = localSettingsStore;
    }

    public Task PrintAsync(Func<int, string> contentFactory, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task PrintTicketAsync(int ticketId, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task PrintWaiterBillAsync(int ticketId, string userName, IReadOnlyCollection<int> ticketClosingOrderIds, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task UnlockWaiterTicketAsync(int ticketId, string userName, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task PrintKitchenOrdersAsync(int ticketId, string userName, IReadOnlyCollection<int> orderIds, CancellationToken cancellationToken) => throw new NotImplementedException();

    private sealed record DirectPrintResult(bool Success, int ExitCode, string Message);
}
