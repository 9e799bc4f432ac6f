/*
 * Serves the owner's phone API as minimal-API endpoints under /api/mobile, plus a realtime socket
 * route mapped outside that group. MapMobileEndpoints builds the group with one endpoint filter,
 * and every area's Map method attaches its routes to that same group, so each of those handlers
 * first passes the device-session check and has its exceptions turned into responses. Handlers
 * that act on one record usually load it first and return 404 before calling the service. Writes
 * are followed by a realtime notification or a queued ticket refresh. Every date filter goes
 * through ReadDateRange.
 */
using System.Globalization;
using CyviLia.App.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace CyviLia.App.Services;

/// <summary>
/// The owner's mobile app's endpoints: each is a thin call into the service that does the work.
/// Refusals of the services map to 409 (InvalidOperationException) and 400 (ArgumentException).
/// </summary>
public sealed partial class LocalApiServerService : ILocalApiServerService
{
    /// <summary>
    /// Header that identifies the calling device. When it is absent or only whitespace,
    /// ReadClientConnection yields null and the filter lets the request through without a device.
    /// </summary>
    private const string ClientIdHeader = "X-Client-Id";
    /// <summary>
    /// Optional display name sent with the client id. It is read as-is and may be an empty string.
    /// </summary>
    private const string ClientNameHeader = "X-Client-Name";

    private sealed partial record MobileProductCreateRequest(
        string Name,
        int ScreenMenuCategoryId,
        IReadOnlyList<MobilePortionRequest> Portions,
        string? Barcode,
        string? Tag);

    /// <summary>
    /// Called once on the built app to register every mobile route. The group and its filter are
    /// created here, and the sub-mappers at the end add their routes to the same group.
    /// </summary>
    private void MapMobileEndpoints(WebApplication app)
    {
        // This route is mapped on the app rather than on the group, so the device-session check
        // and the exception mapping in the filter do not apply to it. The request-abort token ends
        // the hub's handling when the client disconnects.
        app.Map("/api/mobile/realtime", context => _mobileRealtimeHub.AcceptClientAsync(context, context.RequestAborted));

        var api = app.MapGroup("/api/mobile").AddEndpointFilter(async (context, next) =>
        {
            // This check runs before the handler, so a rejected device never reaches any
            // repository or service.
            var validation = ValidateDeviceSession(context.HttpContext);
            if (!validation.Allowed)
            {
                return Results.Json(new { message = validation.Message }, statusCode: StatusCodes.Status401Unauthorized);
            }

            // Only exceptions thrown by the handler are caught. Exceptions of other types are not
            // handled here.
            try
            {
                return await next(context);
            }
            catch (InvalidOperationException exception)
            {
                // InvalidOperationException is how services refuse an action in the current state.
                // Its message goes back to the phone as the body.
                return Results.Conflict(new { message = exception.Message });
            }
            catch (ArgumentException exception)
            {
                // ArgumentException is also what ReadDateRange, ReadInvoiceKind and the handlers
                // here throw for bad input, so those become 400 with their message.
                return Results.BadRequest(new { message = exception.Message });
            }
        });

        // The filter lets this path through even when a client id is present. That way a device
        // whose session is missing can register a new one here instead of getting 401.
        api.MapPost("/session", (MobileDeviceSessionRegistrationRequest request, HttpContext context) =>
        {
            var connection = ReadClientConnection(context)
                ?? throw new ArgumentException($"{ClientIdHeader} basligi lazimdir.");
            // The app kind is parsed case-insensitively. An unparsable value becomes an
            // ArgumentException, which the filter turns into 400.
            var appKind = Enum.TryParse<MobileClientAppKind>(request.AppKind, true, out var kind)
                ? kind
                : throw new ArgumentException($"Namelum tetbiq novu: {request.AppKind}");
            return Results.Json(_deviceRegistryService.RegisterSession(connection.Id, connection.Name, appKind, connection.RemoteAddress));
        });
        // A null PIN is checked as an empty string. A wrong PIN gives a bare 401 with no message
        // body.
        api.MapPost("/auth/login", async (MobileWaiterLoginRequest request, CancellationToken cancellationToken) =>
            await _administrationRepository.VerifyAdministratorPinAsync(request.PinCode ?? string.Empty, cancellationToken)
                ? Results.Json(new { success = true })
                : Results.Unauthorized());
        api.MapPost("/push/register", async (MobilePushDeviceRegistrationRequest request, HttpContext context, CancellationToken cancellationToken) =>
        {
            if (string.IsNullOrWhiteSpace(request.Token))
            {
                throw new ArgumentException("Push token bos ola bilmez.");
            }

            // The client header is optional here: without it the token is stored with a null
            // device id and name.
            var connection = ReadClientConnection(context);
            // Both timestamps are set to now, but the store keeps the first RegisteredAt when the
            // same trimmed token registers again.
            await _pushDeviceStore.RegisterAsync(new PushDeviceRegistration(request.Token.Trim(), connection?.Id, connection?.Name, request.Platform, DateTimeOffset.Now, DateTimeOffset.Now), cancellationToken);
            return Results.Json(new { success = true });
        });
        api.MapPost("/push/unregister", async (MobilePushDeviceRegistrationRequest request, CancellationToken cancellationToken) =>
        {
            // The token is matched exactly as sent, with no trimming. A token that was never
            // stored still returns success.
            await _pushDeviceStore.RemoveTokenAsync(request.Token, cancellationToken);
            return Results.Json(new { success = true });
        });

        MapMobileMenuEndpoints(api);
        MapMobileTableEndpoints(api);
        MapMobilePurchaseEndpoints(api);
        MapMobileAdministrationEndpoints(api);
        MapMobileReportEndpoints(api);
    }

    private void MapMobileMenuEndpoints(RouteGroupBuilder api)
    {
        api.MapGet("/menu/snapshot", async (CancellationToken cancellationToken) =>
        {
            var snapshot = await _menuRepository.LoadSnapshotAsync(cancellationToken);
            // Categories are reshaped with ToMobileCategory, while products are sent as the
            // snapshot holds them.
            return Results.Json(new { categories = snapshot.Categories.Select(ToMobileCategory), products = snapshot.Products });
        });
        api.MapGet("/menu/screen-menus", async (CancellationToken cancellationToken) =>
            Results.Json(await _menuRepository.LoadScreenMenusAsync(cancellationToken)));
        api.MapPost("/menu/categories", async (MobileMenuCategoryCreateRequest request, CancellationToken cancellationToken) =>
        {
            // The realtime notification is sent only after the insert returns its id, so listeners
            // reload a menu that already contains the new category.
            var id = await _menuRepository.AddMenuCategoryAsync(new MenuCategoryCreateDraft(request.ScreenMenuId, request.Name), cancellationToken);
            await _realtimeNotifier.NotifyProductsChangedAsync(cancellationToken);
            return Results.Json(new { success = true, id });
        });
        api.MapGet("/menu/products", async (string? query, CancellationToken cancellationToken) =>
            Results.Json(await _menuRepository.SearchProductsAsync(query ?? string.Empty, cancellationToken)));
        api.MapGet("/menu/products/{menuItemId:int}", async (int menuItemId, CancellationToken cancellationToken) =>
            await _menuRepository.LoadProductForEditAsync(menuItemId, cancellationToken) is { } product
                ? Results.Json(product)
                : Results.NotFound(new { message = "Mehsul tapilmadi." }));
        // Null portions, barcode and tag become an empty list and empty strings before the
        // repository sees them.
        api.MapPost("/menu/products", async (MobileProductCreateRequest request, CancellationToken cancellationToken) =>
        {
            var result = await _menuRepository.AddProductAsync(
                new NewProductDraft(
                    request.Name,
                    request.ScreenMenuCategoryId,
                    (request.Portions ?? []).Select(portion => new ProductPortionDraft(portion.Name, portion.Price)).ToList(),
                    request.Barcode ?? string.Empty,
                    request.Tag ?? string.Empty),
                cancellationToken);
            // A refused add returns 409 directly. No notification is sent and no exception is
            // involved.
            if (!result.Success)
            {
                return Results.Conflict(new { message = result.Message });
            }

            await _realtimeNotifier.NotifyProductsChangedAsync(cancellationToken);
            return Results.Json(new { success = true, menuItemId = result.MenuItemId });
        });
        // The product is loaded first both to answer 404 and to carry its current barcode and tag
        // into the edit draft.
        api.MapPut("/menu/products/{menuItemId:int}", async (int menuItemId, MobileProductUpdateRequest request, CancellationToken cancellationToken) =>
        {
            // The phone edits name, category and portions; barcode and tag stay as they are.
            if (await _menuRepository.LoadProductForEditAsync(menuItemId, cancellationToken) is not { } product)
            {
                return Results.NotFound(new { message = "Mehsul tapilmadi." });
            }

            await _menuRepository.UpdateProductAsync(
                new ProductEditDraft(
                    menuItemId,
                    request.Name,
                    request.ScreenMenuCategoryId,
                    product.Barcode,
                    product.Tag,
                    (request.Portions ?? []).Select(portion => new ProductEditPortion(portion.PortionId, portion.PriceId, portion.Name, portion.Price)).ToList()),
                cancellationToken);
            await _realtimeNotifier.NotifyProductsChangedAsync(cancellationToken);
            return Results.Json(new { success = true });
        });
        api.MapGet("/menu/prices", async (CancellationToken cancellationToken) =>
            Results.Json(await _menuRepository.LoadProductPriceRowsAsync(cancellationToken)));
        // The body is a bare JSON array of price rows. One notification follows the whole batch,
        // not one per row.
        api.MapPost("/menu/prices", async (IReadOnlyList<MobilePriceUpdateRequest> request, CancellationToken cancellationToken) =>
        {
            await _menuRepository.UpdatePricesAsync(request.Select(row => new ProductPriceUpdate(row.PortionId, row.PriceId, row.Price)).ToList(), cancellationToken);
            await _realtimeNotifier.NotifyProductsChangedAsync(cancellationToken);
            return Results.Json(new { success = true });
        });
    }

    private void MapMobileTableEndpoints(RouteGroupBuilder api)
    {
        api.MapGet("/tables", async (CancellationToken cancellationToken) =>
            Results.Json((await _openTablesRepository.LoadAllTablesAsync(cancellationToken)).Select(row => ToWaiterRestaurantTable(row, true, true))));
        api.MapGet("/tables/open", async (CancellationToken cancellationToken) =>
            Results.Json(await _openTablesRepository.LoadOpenTablesAsync(cancellationToken)));
        api.MapGet("/tables/open/{ticketId:int}", async (int ticketId, CancellationToken cancellationToken) =>
            await _openTablesRepository.LoadOpenTableDetailsAsync(ticketId, cancellationToken) is { } details
                ? Results.Json(ToMobileOpenTableDetails(details))
                : Results.NotFound(new { message = "Aciq masa tapilmadi." }));
        // Like the other ticket actions, the move goes through TicketActionAsync, which returns
        // 404 for a ticket that is not open and queues a refresh after success.
        api.MapPost("/tables/open/{ticketId:int}/move", (int ticketId, MoveTableRequest request, CancellationToken cancellationToken) =>
            TicketActionAsync(ticketId, () => _openTablesRepository.MoveTicketToTableAsync(ticketId, request.TargetEntityId, cancellationToken), cancellationToken));
        api.MapGet("/payment-types", async (CancellationToken cancellationToken) =>
            Results.Json(await _tableActionService.LoadPaymentTypesAsync(cancellationToken)));
        // The lambda captures result so the payment outcome can be returned instead of
        // TicketActionAsync's generic body.
        api.MapPost("/tables/open/{ticketId:int}/pay", async (int ticketId, MobileTablePaymentRequest request, CancellationToken cancellationToken) =>
        {
            TablePaymentResult? result = null;
            var response = await TicketActionAsync(ticketId, async () => result = await _tableActionService.PayTicketAsync(ticketId, request.PaymentTypeId, request.Amount, cancellationToken), cancellationToken);
            // When the ticket is not open, the action never runs, result stays null, and the 404
            // in response is returned. Otherwise the action has filled result, and that is sent as
            // JSON.
            return result is null ? response : Results.Json(result);
        });
        api.MapPost("/tables/open/{ticketId:int}/print-bill", (int ticketId, CancellationToken cancellationToken) =>
            TicketActionAsync(ticketId, () => _tableActionService.PrintBillAsync(ticketId, cancellationToken), cancellationToken));
        api.MapPost("/tables/open/{ticketId:int}/unlock", (int ticketId, CancellationToken cancellationToken) =>
            TicketActionAsync(ticketId, () => _tableActionService.UnlockTicketAsync(ticketId, cancellationToken), cancellationToken));
        api.MapPost("/tables/open/{ticketId:int}/close-view", (int ticketId, CancellationToken cancellationToken) =>
            TicketActionAsync(ticketId, () => _tableActionService.CloseTicketViewAsync(ticketId, cancellationToken), cancellationToken));
        // Refund and gift share AdjustOrderAsync. The request's Quantity is passed straight to the
        // service.
        api.MapPost("/orders/{orderId:int}/refund", (int orderId, MobileOrderAdjustmentRequest request, CancellationToken cancellationToken) =>
            AdjustOrderAsync(orderId, () => _tableActionService.RefundOrderAsync(orderId, request.Quantity, cancellationToken), cancellationToken));
        api.MapPost("/orders/{orderId:int}/gift", (int orderId, MobileOrderAdjustmentRequest request, CancellationToken cancellationToken) =>
            AdjustOrderAsync(orderId, () => _tableActionService.GiftOrderAsync(orderId, request.Quantity, cancellationToken), cancellationToken));
        api.MapGet("/tickets/closed", async (DateTime? startDate, DateTime? endDate, CancellationToken cancellationToken) =>
        {
            var range = ReadDateRange(startDate, endDate);
            // The repository receives the exclusive end, so tickets up to the end of the chosen
            // last day are included.
            return Results.Json(await _ticketHistoryRepository.LoadClosedTicketsAsync(range.StartDate, range.EndDateExclusive, cancellationToken));
        });
        api.MapGet("/tickets/closed/{ticketId:int}", async (int ticketId, CancellationToken cancellationToken) =>
            await _ticketHistoryRepository.LoadClosedTicketDetailsAsync(ticketId, cancellationToken) is { } details
                ? Results.Json(details)
                : Results.NotFound(new { message = "Bagli hesab tapilmadi." }));
        api.MapPost("/tickets/closed/{ticketId:int}/print", async (int ticketId, CancellationToken cancellationToken) =>
        {
            // Closed-ticket details are loaded only to decide between 404 and printing. The
            // details themselves are not used.
            if (await _ticketHistoryRepository.LoadClosedTicketDetailsAsync(ticketId, cancellationToken) is null)
            {
                return Results.NotFound(new { message = "Bagli hesab tapilmadi." });
            }

            await _tableActionService.PrintClosedBillAsync(ticketId, cancellationToken);
            return Results.Json(new { success = true });
        });
    }

    private void MapMobilePurchaseEndpoints(RouteGroupBuilder api)
    {
        api.MapGet("/purchases/products", async (CancellationToken cancellationToken) =>
            Results.Json(await _purchaseInvoiceRepository.LoadProductsAsync(cancellationToken)));
        api.MapGet("/purchases/raw-materials", async (CancellationToken cancellationToken) =>
            Results.Json(await _purchaseInvoiceRepository.LoadRawMaterialNamesAsync(cancellationToken)));
        api.MapGet("/purchases/invoices", async (string? kind, DateTime? startDate, DateTime? endDate, CancellationToken cancellationToken) =>
        {
            var range = ReadDateRange(startDate, endDate);
            var invoices = await _purchaseInvoiceRepository.LoadInvoicesAsync(ReadInvoiceKind(kind), range.StartDate, range.EndDateExclusive, cancellationToken);
            // The total is summed here over the returned list. An empty period gives 0.
            return Results.Json(new { invoices, totalAmount = invoices.Sum(invoice => invoice.TotalAmount) });
        });
        api.MapGet("/purchases/invoices/{invoiceId:int}", async (int invoiceId, CancellationToken cancellationToken) =>
            await _purchaseInvoiceRepository.LoadInvoiceAsync(invoiceId, cancellationToken) is { } invoice
                ? Results.Json(invoice)
                : Results.NotFound(new { message = "Faktura tapilmadi." }));
        api.MapPost("/purchases/invoices", async (MobilePurchaseInvoiceSaveRequest request, CancellationToken cancellationToken) =>
        {
            // Only an Id that is present and unknown returns 404. A null Id skips the lookup and
            // goes to SaveInvoiceAsync unchanged.
            if (request.Id is { } existing && await _purchaseInvoiceRepository.LoadInvoiceAsync(existing, cancellationToken) is null)
            {
                return Results.NotFound(new { message = "Faktura tapilmadi." });
            }

            // ReadInvoiceKind throws for an unknown kind, so a bad kind becomes 400 before
            // anything is saved.
            var id = await _purchaseInvoiceRepository.SaveInvoiceAsync(
                new PurchaseInvoiceDraft(
                    request.Id,
                    ReadInvoiceKind(request.Kind),
                    request.FirmName ?? string.Empty,
                    request.InvoiceDate ?? DateTime.Now,
                    (request.Lines ?? []).Select(line => new PurchaseInvoiceLineDraft(line.MenuItemId, line.ProductName ?? string.Empty, line.Quantity, line.SalePrice, line.UnitPrice, line.IncludeInRemainingReport)).ToList()),
                cancellationToken);
            return Results.Json(new { success = true, id });
        });
        api.MapDelete("/purchases/invoices/{invoiceId:int}", async (int invoiceId, CancellationToken cancellationToken) =>
        {
            if (await _purchaseInvoiceRepository.LoadInvoiceAsync(invoiceId, cancellationToken) is null)
            {
                return Results.NotFound(new { message = "Faktura tapilmadi." });
            }

            // The lookup above is what makes an unknown id return 404. The delete is then called
            // without its result being checked.
            await _purchaseInvoiceRepository.DeleteInvoiceAsync(invoiceId, cancellationToken);
            return Results.Json(new { success = true });
        });
        api.MapGet("/purchases/remaining", async (CancellationToken cancellationToken) =>
            Results.Json(await _purchaseInvoiceRepository.LoadRemainingProductsAsync(cancellationToken)));
        api.MapGet("/purchases/report", async (string? kind, DateTime? startDate, DateTime? endDate, CancellationToken cancellationToken) =>
        {
            var range = ReadDateRange(startDate, endDate);
            return Results.Json(await _purchaseInvoiceRepository.LoadPurchaseReportAsync(ReadInvoiceKind(kind), range.StartDate, range.EndDateExclusive, cancellationToken));
        });
    }

    private void MapMobileAdministrationEndpoints(RouteGroupBuilder api)
    {
        api.MapGet("/users", async (CancellationToken cancellationToken) =>
            Results.Json(await _administrationRepository.LoadUsersAsync(cancellationToken)));
        api.MapGet("/roles", async (CancellationToken cancellationToken) =>
            Results.Json(await _administrationRepository.LoadRolesAsync(cancellationToken)));
        api.MapPost("/users", async (MobileUserCreateRequest request, CancellationToken cancellationToken) =>
            Results.Json(new
            {
                success = true,
                id = await _administrationRepository.CreateUserAsync(new UserAccountCreateDraft(request.Name ?? string.Empty, request.PinCode ?? string.Empty, request.RoleId), cancellationToken)
            }));
        api.MapPut("/users/{userId:int}", async (int userId, MobileUserUpdateRequest request, CancellationToken cancellationToken) =>
        {
            // Existence is checked by loading the full user list and scanning it for the id.
            if ((await _administrationRepository.LoadUsersAsync(cancellationToken)).All(user => user.Id != userId))
            {
                return Results.NotFound(new { message = "Istifadeci tapilmadi." });
            }

            // Only the PIN and role go into the update draft. A null PIN becomes an empty string.
            await _administrationRepository.UpdateUserAsync(new UserAccountUpdateDraft(userId, request.PinCode ?? string.Empty, request.RoleId), cancellationToken);
            return Results.Json(new { success = true });
        });
        api.MapGet("/work-period", async (CancellationToken cancellationToken) =>
            Results.Json(await _administrationRepository.LoadWorkPeriodStatusAsync(cancellationToken)));
        // The status returned by the start or end call is passed on, so the notifications and the
        // response all reflect the state after the change.
        api.MapPost("/work-period/start", async (CancellationToken cancellationToken) =>
            await WorkPeriodChangedAsync(await _administrationRepository.StartWorkPeriodAsync(cancellationToken), cancellationToken));
        api.MapPost("/work-period/end", async (CancellationToken cancellationToken) =>
            await WorkPeriodChangedAsync(await _administrationRepository.EndWorkPeriodAsync(cancellationToken), cancellationToken));
    }

    private void MapMobileReportEndpoints(RouteGroupBuilder api)
    {
        // Each call registers a GET that returns the report as JSON and a POST print route. The
        // print route reuses the same loader and formats with the paired function.
        MapReport(api, "day-end", _mobileReportService.LoadDayEndReportAsync, MobileReportPrintFormatter.FormatDayEnd);
        MapReport(api, "product-sales", _mobileReportService.LoadProductSalesReportAsync, MobileReportPrintFormatter.FormatProductSales);
        MapReport(api, "cash", _mobileReportService.LoadCashReportAsync, MobileReportPrintFormatter.FormatCash);
        MapReport(api, "profit", _profitReportService.LoadProfitReportAsync, MobileReportPrintFormatter.FormatProfit);
        MapReport(api, "simple", _mobileReportService.LoadSimpleReportAsync, MobileReportPrintFormatter.FormatSimple);
    }

    /// <summary>
    /// A report and its print variant, which sends the formatter's text at the bill printer's width.
    /// </summary>
    private void MapReport<TReport>(
        RouteGroupBuilder api,
        string name,
        Func<DateTime, DateTime, CancellationToken, Task<TReport>> load,
        Func<TReport, DateTime, DateTime, int, string> format)
    {
        // The route template is built from name, for example /reports/cash and
        // /reports/cash/print.
        api.MapGet($"/reports/{name}", async (DateTime? startDate, DateTime? endDate, CancellationToken cancellationToken) =>
        {
            var range = ReadDateRange(startDate, endDate);
            return Results.Json(await load(range.StartDate, range.EndDateExclusive, cancellationToken));
        });
        api.MapPost($"/reports/{name}/print", async (DateTime? startDate, DateTime? endDate, CancellationToken cancellationToken) =>
        {
            var range = ReadDateRange(startDate, endDate);
            // The report is loaded again for printing rather than taken from an earlier GET, so
            // the print reflects the data at print time.
            var report = await load(range.StartDate, range.EndDateExclusive, cancellationToken);
            // The printer service supplies the width to the lambda. The formatter gets the chosen
            // end day (PrintEndDate), not the exclusive filter end.
            await _posPrintService.PrintAsync(width => format(report, range.StartDate, range.PrintEndDate, width), cancellationToken);
            return Results.Json(new { success = true });
        });
    }

    /// <summary>
    /// Sends the realtime notification first and the push notification second, then echoes the
    /// status back to the phone.
    /// </summary>
    private async Task<IResult> WorkPeriodChangedAsync(WorkPeriodStatus status, CancellationToken cancellationToken)
    {
        await _realtimeNotifier.NotifyWorkPeriodChangedAsync(status.IsOpen, cancellationToken);
        await _activityPushNotificationService.NotifyWorkPeriodChangedAsync(status, status.IsOpen, cancellationToken);
        return Results.Json(status);
    }

    /// <summary>
    /// An action on an open ticket: 404 when the ticket is not open, else the action and a refresh.
    /// </summary>
    private async Task<IResult> TicketActionAsync(int ticketId, Func<Task> action, CancellationToken cancellationToken)
    {
        // The open-ticket lookup decides 404 before the action runs, so the action is never
        // invoked for a closed or unknown ticket.
        if (await _openTablesRepository.LoadOpenTableDetailsAsync(ticketId, cancellationToken) is null)
        {
            return Results.NotFound(new { message = "Aciq masa tapilmadi." });
        }

        // If the action throws, the refresh below is skipped and the exception reaches the group
        // filter as 409 or 400.
        await action();
        // The refresh is queued, not awaited, so the response does not wait for it.
        QueueTicketRefresh(ticketId);
        return Results.Json(new { success = true });
    }

    private async Task<IResult> AdjustOrderAsync(int orderId, Func<Task<TableRefundResult>> adjust, CancellationToken cancellationToken)
    {
        // The order must belong to an open ticket. The looked-up ticket id only gates the call,
        // and the refresh uses the id the adjustment returns.
        if (await _waiterOrderService.LoadOpenTicketIdForOrderAsync(orderId, cancellationToken) is null)
        {
            return Results.NotFound(new { message = "Sifaris tapilmadi." });
        }

        var result = await adjust();
        // The result's TicketId is refreshed even when TicketClosed is true.
        QueueTicketRefresh(result.TicketId);
        return Results.Json(new { success = true, ticketId = result.TicketId, ticketClosed = result.TicketClosed, adjustedOrderIds = result.AdjustedOrderIds });
    }

    /// <summary>
    /// Dates are the days the user chose: the filter ends at the midnight after the end day, while
    /// the printed end is that day. A missing start is today, a missing end is the start day.
    /// </summary>
    private static ReportDateRange ReadDateRange(DateTime? startDate, DateTime? endDate)
    {
        // The start is kept as given, including any time of day. Only the end is reduced to a date
        // below.
        var start = startDate ?? DateTime.Today;
        var end = endDate ?? start.Date;
        // Only the dates are compared. A start at 18:00 and an end earlier on the same day still
        // pass.
        if (end.Date < start.Date)
        {
            throw new ArgumentException("Bitis tarixi baslama tarixinden evvel ola bilmez.");
        }

        // With start day D and end day D+2, the filter end is midnight at the start of D+3 and the
        // printed end stays D+2. With no end given, both cover the single day D.
        return new ReportDateRange(start, end.Date.AddDays(1), end);
    }

    private static PurchaseInvoiceKind ReadInvoiceKind(string? kind) =>
        Enum.TryParse<PurchaseInvoiceKind>(kind, true, out var value) && Enum.IsDefined(value)
            ? value
            : throw new ArgumentException($"Namelum faktura novu: {kind}");

    private static MobileClientConnection? ReadClientConnection(HttpContext context)
    {
        var clientId = context.Request.Headers[ClientIdHeader].ToString().Trim();
        // A header of only spaces trims to empty and counts as absent. The remote address falls
        // back to an empty string when the server does not know it.
        return clientId.Length == 0
            ? null
            : new MobileClientConnection(clientId, context.Request.Headers[ClientNameHeader].ToString(), context.Connection.RemoteIpAddress?.ToString() ?? string.Empty, DateTimeOffset.Now);
    }

    /// <summary>
    /// A request without a client id is allowed without a device; one with a client id needs the
    /// session that device registered, and marks it seen.
    /// </summary>
    private DeviceSessionValidation ValidateDeviceSession(HttpContext context)
    {
        var connection = ReadClientConnection(context);
        // A request with no client id is allowed without a device, as is any request under
        // /api/mobile/session, which registers the session.
        if (connection is null || context.Request.Path.StartsWithSegments("/api/mobile/session"))
        {
            return DeviceSessionValidation.AllowedWithoutDevice;
        }

        // MarkSeen both looks the session up and records the sighting. Null means no session
        // exists for this id, which gives the 401 message.
        var device = _deviceRegistryService.MarkSeen(connection.Id, connection.RemoteAddress);
        return device is null
            ? new DeviceSessionValidation(false, "Cihaz sessiyasi tapilmadi. Yeniden qosulun.", null)
            : new DeviceSessionValidation(true, string.Empty, device);
    }
}
