/*
 * Declares private positional records, nested in the partial server class so only its own code can
 * create them, carrying the user, order, quantity, PIN, note and date values its request and
 * report code works with.
 */
using System.Net.WebSockets;
using System.Text.Json;
using CyviLia.App;
using CyviLia.App.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

#nullable enable

namespace CyviLia.App.Services;

public sealed partial class LocalApiServerService : ILocalApiServerService
{
    private sealed record MobileWaiterOrderCreateRequest(int UserId, int MenuItemId, int PortionId, decimal Quantity);
    private sealed record MobileWaiterOrderCancelRequest(int UserId);
    private sealed record MobileWaiterOrderAdjustmentRequest(int UserId, decimal Quantity);
    private sealed record MobileWaiterSubmitOrdersRequest(int UserId, IReadOnlyCollection<int> OrderIds);
    /// <summary>
    /// UserId is int? here and in the note record, so these can hold no user, unlike the int UserId
    /// in most other records.
    /// </summary>
    private sealed record MobileWaiterPrintBillRequest(int? UserId, IReadOnlyCollection<int> OrderIds);
    private sealed record MobileWaiterTicketActionRequest(int UserId);
    private sealed record MobileWaiterTicketNoteRequest(int? UserId, string? Note);
    private sealed record MobileWaiterLoginRequest(string? PinCode);
    /// <summary>
    /// Two separate end values let an exclusive end bound and a printed end date differ.
    /// </summary>
    private sealed record ReportDateRange(DateTime StartDate, DateTime EndDateExclusive, DateTime PrintEndDate);
}
