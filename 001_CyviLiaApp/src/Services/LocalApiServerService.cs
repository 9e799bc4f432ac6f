/*
 * Registers the waiter-facing HTTP API of the local server: status and discovery probes, PIN
 * login, table and menu reads, and ticket actions such as bill printing, unlock, note, move, and
 * adding, cancelling, refunding and submitting orders. Many ticket endpoints run the same steps in
 * order: the open-work-period gate from RequireOpenWorkPeriodAsync, then the per-ticket access
 * check in CanWaiterAccessTicketAsync, then the repository or service call, then
 * QueueTicketRefresh for the affected ticket. Access follows one rule throughout: when
 * WaiterPermissions.AllowAllTables is on, every ticket is allowed; otherwise a positive userId
 * must be granted access by the open-tables repository. Handlers turn InvalidOperationException
 * into 409 Conflict with the exception message, and the order-creation handlers also turn
 * ArgumentException into 400.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CyviLia.App.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebSockets;

namespace CyviLia.App.Services;

public sealed partial class LocalApiServerService : ILocalApiServerService
{
    /// <summary>
    /// Only registers routes; each handler runs per request and reads the shared repositories,
    /// services and the WaiterPermissions flags at that time, so a permission change affects later
    /// requests without remapping.
    /// </summary>
    private void MapWaiterEndpoints(WebApplication app)
    {
        app.MapGet("/api/waiter/status", () =>
            Results.Json(CreateWaiterStatusPayload()));

        // The discovery probe answers 404 unless a code is given and, once trimmed, passes
        // IsValidTimeDiscoveryCode; a valid code gets the same payload as the plain status route.
        app.MapGet("/api/waiter/discovery/status", (string? code) =>
        {
            if (string.IsNullOrWhiteSpace(code) || !IsValidTimeDiscoveryCode(code.Trim()))
            {
                return Results.NotFound();
            }
            return Results.Json(CreateWaiterStatusPayload());
        });

        app.MapPost("/api/waiter/auth/login", async (MobileWaiterLoginRequest request, CancellationToken cancellationToken) =>
        {
            // A PIN that matches no waiter yields null and a 401. The permissions in the success
            // body come from CreateWaiterPermissionsPayload, which takes no user argument.
            var waiter = await _administrationRepository.VerifyWaiterPinAsync(request.PinCode, cancellationToken);
            if (waiter is null)
            {
                return Results.Unauthorized();
            }

            return Results.Json(new
            {
                success = true,
                userId = waiter.UserId,
                name = waiter.Name,
                roleId = waiter.RoleId,
                roleName = waiter.RoleName,
                isAdmin = waiter.IsAdmin,
                permissions = CreateWaiterPermissionsPayload()
            });
        });

        app.MapGet("/api/waiter/tables", async (int? userId, CancellationToken cancellationToken) =>
        {
            var rows = await _openTablesRepository.LoadAllTablesAsync(cancellationToken);
            // The accessible-entity set is loaded only when per-table access applies and a
            // positive userId was sent. Otherwise the set is empty, so with AllowAllTables off and
            // no userId, an occupied table gets allowOccupiedTableOpen false while a free table
            // still gets true.
            var accessibleEntityIds = !WaiterPermissions.AllowAllTables && (userId ?? 0) > 0
                ? await _openTablesRepository.LoadWaiterAccessibleEntityIdsAsync(userId ?? 0, cancellationToken)
                : new HashSet<int>();

            // Each row is mapped on its own; bill totals are included only when AllowTableTotals
            // is on.
            return Results.Json(rows.Select(row =>
                ToWaiterRestaurantTable(
                    row,
                    allowOccupiedTableOpen: WaiterPermissions.AllowAllTables
                        || !row.IsOccupied
                        || accessibleEntityIds.Contains(row.EntityId),
                    includeBillTotal: WaiterPermissions.AllowTableTotals)));
        });

        app.MapGet("/api/waiter/tables/{entityId:int}/details", async (int entityId, int? userId, CancellationToken cancellationToken) =>
        {
            var blocked = await RequireOpenWorkPeriodAsync(cancellationToken);
            if (blocked is not null)
            {
                return blocked;
            }

            var openTickets = await _openTablesRepository.LoadOpenTicketsForEntityAsync(entityId, cancellationToken);
            // If the table has open tickets but none is accessible to this waiter, the handler
            // returns 403 instead of falling through to the empty-table view, so a busy table is
            // not shown as empty.
            var ticket = await SelectWaiterTicketAsync(openTickets, userId, cancellationToken);
            if (openTickets.Count > 0 && ticket is null)
            {
                return WaiterForbidden();
            }
            if (ticket is not null)
            {
                var ticketDetails = await _openTablesRepository.LoadOpenTableDetailsAsync(ticket.TicketId, cancellationToken);
                // If the chosen ticket's details come back null, control falls through to the
                // plain table lookup below.
                if (ticketDetails is not null)
                {
                    return Results.Json(ToMobileOpenTableDetails(ticketDetails));
                }
            }

            var tables = await _openTablesRepository.LoadAllTablesAsync(cancellationToken);
            // The table is found by scanning the full table list for the entity id; an unknown id
            // yields 404 with a message.
            var table = tables.FirstOrDefault(item => item.EntityId == entityId);
            return table is null
                ? Results.NotFound(new { message = "Masa tapılmadı." })
                : Results.Json(ToWaiterEmptyTableDetails(table));
        });

        app.MapGet("/api/waiter/tables/open/{ticketId:int}", async (int ticketId, int? userId, CancellationToken cancellationToken) =>
        {
            var blocked = await RequireOpenWorkPeriodAsync(cancellationToken);
            if (blocked is not null)
            {
                return blocked;
            }

            if (!await CanWaiterAccessTicketAsync(ticketId, userId, cancellationToken))
            {
                return WaiterForbidden();
            }

            var details = await _openTablesRepository.LoadOpenTableDetailsAsync(ticketId, cancellationToken);

            return details is null
                ? Results.NotFound(new { message = "Aciq masa tapilmadi." })
                : Results.Json(ToMobileOpenTableDetails(details));
        });

        app.MapPost("/api/waiter/tables/open/{ticketId:int}/print-bill", async (
            int ticketId,
            HttpContext httpContext,
            int? userId,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // The body is optional here, so the user id can also come from the query string.
                var request = await ReadOptionalJsonBodyAsync<MobileWaiterPrintBillRequest>(httpContext, cancellationToken);
                // A body user id wins over the query one: query userId=5 with body {"userId":7}
                // gives 7; with no body or unreadable JSON, 5 is used.
                var effectiveUserId = request?.UserId ?? userId;
                var orderIds = request?.OrderIds ?? Array.Empty<int>();
                var blocked = await RequireOpenWorkPeriodAsync(cancellationToken);
                if (blocked is not null)
                {
                    return blocked;
                }

                if (!await CanWaiterAccessTicketAsync(ticketId, effectiveUserId, cancellationToken))
                {
                    return WaiterForbidden();
                }

                // Zero is passed when neither source gave a user id. That can only get this far
                // when AllowAllTables is on, since the access check rejects missing ids otherwise.
                await _tableActionService.PrintWaiterBillAsync(ticketId, effectiveUserId ?? 0, orderIds, cancellationToken);
                // The refresh is queued only after the action succeeds; a thrown exception skips
                // it and goes to the 409 branch.
                QueueTicketRefresh(ticketId);
                return Results.Json(new { success = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { message = ex.Message });
            }
        });

        app.MapPost("/api/waiter/tables/open/{ticketId:int}/unlock", async (
            int ticketId,
            MobileWaiterTicketActionRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var blocked = await RequireOpenWorkPeriodAsync(cancellationToken);
                if (blocked is not null)
                {
                    return blocked;
                }

                if (!await CanWaiterAccessTicketAsync(ticketId, request.UserId, cancellationToken))
                {
                    return WaiterForbidden();
                }

                // Unlock has no separate permission flag; the work period and ticket access are
                // the only gates.
                await _tableActionService.UnlockTicketAsync(ticketId, cancellationToken);
                QueueTicketRefresh(ticketId);
                return Results.Json(new { success = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { message = ex.Message });
            }
        });

        app.MapPost("/api/waiter/tables/open/{ticketId:int}/note", async (
            int ticketId,
            MobileWaiterTicketNoteRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // Note updates check ticket access but not the work period.
                if (!await CanWaiterAccessTicketAsync(ticketId, request.UserId, cancellationToken))
                {
                    return WaiterForbidden();
                }

                // A null note is stored as an empty string; the response echoes the trimmed text.
                var note = request.Note ?? string.Empty;
                await _openTablesRepository.UpdateTicketNoteAsync(ticketId, note, cancellationToken);
                QueueTicketRefresh(ticketId);
                return Results.Json(new { success = true, note = note.Trim() });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { message = ex.Message });
            }
        });

        app.MapPost("/api/waiter/tables/open/{ticketId:int}/move", async (
            int ticketId,
            MoveTableRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // The move permission is checked before the per-ticket access, so a disabled flag
                // returns its own 403 message without a repository call.
                if (!WaiterPermissions.AllowMoveTables)
                {
                    return WaiterForbidden("Masa dasima icazesi baglidir.");
                }

                if (!await CanWaiterAccessTicketAsync(ticketId, request.UserId, cancellationToken))
                {
                    return WaiterForbidden();
                }

                // The refresh is queued for the moved ticket's id; the target table is identified
                // only by TargetEntityId.
                await _openTablesRepository.MoveTicketToTableAsync(ticketId, request.TargetEntityId, cancellationToken);
                QueueTicketRefresh(ticketId);
                return Results.Json(new { success = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { message = ex.Message });
            }
        });

        app.MapGet("/api/waiter/menu/categories", async (CancellationToken cancellationToken) =>
        {
            // Menu reads have no work-period or access gate; categories come from the menu
            // snapshot and products from price rows.
            var snapshot = await _menuRepository.LoadSnapshotAsync(cancellationToken);
            return Results.Json(snapshot.Categories.Select(ToMobileCategory));
        });

        app.MapGet("/api/waiter/menu/products", async (CancellationToken cancellationToken) =>
        {
            var rows = await _menuRepository.LoadProductPriceRowsAsync(cancellationToken);
            return Results.Json(rows.Select(ToWaiterProduct));
        });

        app.MapPost("/api/waiter/tables/open/{ticketId:int}/orders", async (
            int ticketId,
            MobileWaiterOrderCreateRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var blocked = await RequireOpenWorkPeriodAsync(cancellationToken);
                if (blocked is not null)
                {
                    return blocked;
                }

                if (!await CanWaiterAccessTicketAsync(ticketId, request.UserId, cancellationToken))
                {
                    return WaiterForbidden();
                }

                // The request fields are copied into a WaiterOrderCreateDraft, and the service's
                // result is mapped by ToWaiterOrderCreateResponse.
                var result = await _waiterOrderService.AddOrderAsync(
                    ticketId,
                    new WaiterOrderCreateDraft(
                        request.UserId,
                        request.MenuItemId,
                        request.PortionId,
                        request.Quantity),
                    cancellationToken);

                QueueTicketRefresh(ticketId);
                return Results.Json(ToWaiterOrderCreateResponse(result));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { message = ex.Message });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        });

        app.MapPost("/api/waiter/tables/{entityId:int}/orders", async (
            int entityId,
            MobileWaiterOrderCreateRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var blocked = await RequireOpenWorkPeriodAsync(cancellationToken);
                if (blocked is not null)
                {
                    return blocked;
                }

                // Ordering by table id picks the waiter's accessible open ticket with the same
                // selection rule as the details endpoint.
                var openTickets = await _openTablesRepository.LoadOpenTicketsForEntityAsync(entityId, cancellationToken);
                var openTicket = await SelectWaiterTicketAsync(openTickets, request.UserId, cancellationToken);
                if (openTickets.Count > 0 && openTicket is null)
                {
                    return WaiterForbidden();
                }

                var draft = new WaiterOrderCreateDraft(
                    request.UserId,
                    request.MenuItemId,
                    request.PortionId,
                    request.Quantity);
                // With no open ticket, AddOrderToTableAsync is used for the entity; otherwise the
                // order goes onto the selected ticket.
                var result = openTicket is null
                    ? await _waiterOrderService.AddOrderToTableAsync(entityId, draft, cancellationToken)
                    : await _waiterOrderService.AddOrderAsync(openTicket.TicketId, draft, cancellationToken);
                // The ticket id is taken from the result because, when no ticket was open, it is
                // only known after the service call.
                QueueTicketRefresh(result.TicketId);
                return Results.Json(ToWaiterOrderCreateResponse(result));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { message = ex.Message });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        });

        app.MapPost("/api/waiter/orders/{orderId:int}/cancel", async (
            int orderId,
            MobileWaiterOrderCancelRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // Cancel passes the user id straight to the order service, and the refresh uses
                // the ticket id the service reports.
                var result = await _waiterOrderService.CancelOrderAsync(
                    orderId,
                    request.UserId,
                    cancellationToken);
                QueueTicketRefresh(result.TicketId);
                // ticketDeleted and the updated totals are returned so the client can tell whether
                // the ticket still exists.
                return Results.Json(new
                {
                    success = true,
                    ticketId = result.TicketId,
                    orderId = result.OrderId,
                    ticketDeleted = result.TicketDeleted,
                    ticketTotalAmount = result.TicketTotalAmount,
                    ticketRemainingAmount = result.TicketRemainingAmount
                });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { message = ex.Message });
            }
        });

        app.MapPost("/api/waiter/orders/{orderId:int}/refund", async (
            int orderId,
            MobileWaiterOrderAdjustmentRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // Refunds are blocked entirely when AllowRefundOrders is off, before any lookup.
                if (!WaiterPermissions.AllowRefundOrders)
                {
                    return WaiterForbidden("Iade etmeye icazeniz yoxdur.");
                }

                // The order is resolved to its open ticket first so access can be checked; an
                // order with no open ticket gets 409, not 404.
                var ticketId = await _waiterOrderService.LoadOpenTicketIdForOrderAsync(orderId, cancellationToken);
                if (ticketId is null)
                {
                    return Results.Conflict(new { message = "Iade edilecek sifaris tapilmadi." });
                }
                if (!await CanWaiterAccessTicketAsync(ticketId.Value, request.UserId, cancellationToken))
                {
                    return WaiterForbidden();
                }

                // The requested quantity goes to the table action service unchanged; the result
                // tells whether the ticket was closed.
                var result = await _tableActionService.RefundOrderAsync(orderId, request.Quantity, cancellationToken);
                QueueTicketRefresh(result.TicketId);
                return Results.Json(new
                {
                    success = true,
                    ticketId = result.TicketId,
                    ticketClosed = result.TicketClosed
                });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { message = ex.Message });
            }
        });

        app.MapPost("/api/waiter/tables/open/{ticketId:int}/submit", async (
            int ticketId,
            MobileWaiterSubmitOrdersRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var blocked = await RequireOpenWorkPeriodAsync(cancellationToken);
                if (blocked is not null)
                {
                    return blocked;
                }

                if (!await CanWaiterAccessTicketAsync(ticketId, request.UserId, cancellationToken))
                {
                    return WaiterForbidden();
                }

                // Only the listed order ids are submitted for this ticket.
                await _waiterOrderService.SubmitOrdersAsync(
                    ticketId,
                    request.UserId,
                    request.OrderIds,
                    cancellationToken);

                QueueTicketRefresh(ticketId);
                return Results.Json(new { success = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { message = ex.Message });
            }
        });
    }

    /// <summary>
    /// Reads a JSON body only when Content-Length is a positive number; a missing header counts as
    /// 0, so a body sent without it is ignored and default is returned.
    /// </summary>
    private static async Task<T?> ReadOptionalJsonBodyAsync<T>(
        HttpContext httpContext,
        CancellationToken cancellationToken)
    {
        if (httpContext.Request.ContentLength.GetValueOrDefault() <= 0)
        {
            return default;
        }

        try
        {
            // Web defaults give camelCase, case-insensitive property matching, so {"userId":7}
            // binds to UserId.
            return await JsonSerializer.DeserializeAsync<T>(
                httpContext.Request.Body,
                new JsonSerializerOptions(JsonSerializerDefaults.Web),
                cancellationToken);
        }
        catch (JsonException)
        {
            // Malformed JSON yields default instead of an error, so callers fall back to their
            // other inputs.
            return default;
        }
    }

    /// <summary>
    /// Returns the first ticket in list order that the waiter may access, or null. With
    /// AllowAllTables on it is simply the first ticket; with a missing or non-positive userId it is
    /// null.
    /// </summary>
    private async Task<OpenTableRow?> SelectWaiterTicketAsync(
        IReadOnlyList<OpenTableRow> openTickets,
        int? userId,
        CancellationToken cancellationToken)
    {
        if (openTickets.Count == 0)
        {
            return null;
        }
        if (WaiterPermissions.AllowAllTables)
        {
            return openTickets.FirstOrDefault();
        }

        var waiterUserId = userId ?? 0;
        if (waiterUserId <= 0)
        {
            return null;
        }

        // One repository access check runs per ticket until a match is found; with tickets A and B
        // where only B is allowed, A is checked first, then B is returned.
        foreach (var ticket in openTickets)
        {
            if (await _openTablesRepository.WaiterCanAccessTicketAsync(ticket.TicketId, waiterUserId, cancellationToken))
            {
                return ticket;
            }
        }
        return null;
    }

    /// <summary>
    /// True at once under AllowAllTables; otherwise a positive user id is required.
    /// </summary>
    private async Task<bool> CanWaiterAccessTicketAsync(
        int ticketId,
        int? userId,
        CancellationToken cancellationToken)
    {
        if (WaiterPermissions.AllowAllTables)
        {
            return true;
        }

        var waiterUserId = userId ?? 0;
        // The short-circuit skips the repository call when no positive user id was sent.
        return waiterUserId > 0
            && await _openTablesRepository.WaiterCanAccessTicketAsync(ticketId, waiterUserId, cancellationToken);
    }

    /// <summary>
    /// Builds the 403 with a JSON body carrying the message, so clients get readable text. The
    /// default message covers table access, and the move and refund handlers pass their own
    /// messages.
    /// </summary>
    private static IResult WaiterForbidden(string message = "Bu masaya giris icazeniz yoxdur.") =>
        Results.Json(new { message }, statusCode: StatusCodes.Status403Forbidden);
}
