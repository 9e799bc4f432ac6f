namespace CyviLia.App.Services;

/// <summary>
/// One change pushed to the phones. The notifier names the table's account and the event's state as
/// AccountId and State; the phones' feed reads the same values as EntityId and Reason.
/// </summary>
public sealed record MobileRealtimeEvent(
    string Type,
    int? TicketId = null,
    int? AccountId = null,
    string? State = null)
{
    public int? EntityId => AccountId;

    public string? Reason => State;
}
