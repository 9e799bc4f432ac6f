/*
 * Declares private immutable positional records nested in the partial LocalApiServerService class,
 * so only code inside that class can create or read them; each bundles a fixed set of values and
 * gets value-based equality from being a record.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Net; using System.Net.Http; using System.Net.Sockets; using System.Security.Principal; using System.Text; using System.Text.Json;
using System.Text.Json.Serialization; using System.Threading; using System.Threading.Tasks;
#pragma warning disable CS1591, CA1001, CA1031
namespace CyviLia.App.Services
{
public sealed partial class LocalApiServerService:ILocalApiServerService
{
    private sealed record MobileEditPortionRequest(int PortionId,int? PriceId,string Name,decimal Price);
    private sealed record MobilePriceUpdateRequest(int PortionId,int? PriceId,decimal Price);
    /// <summary>
    /// All five members are nullable, so code reading an instance must handle any of them being
    /// absent; Lines holds the line records declared next.
    /// </summary>
    private sealed record MobilePurchaseInvoiceSaveRequest(int? Id,string? Kind,string? FirmName,DateTime? InvoiceDate,IReadOnlyList<MobilePurchaseInvoiceLineRequest>? Lines);
    private sealed record MobilePurchaseInvoiceLineRequest(int? MenuItemId,string? ProductName,decimal Quantity,decimal SalePrice,decimal UnitPrice,bool IncludeInRemainingReport);
    private sealed record MobileUserCreateRequest(string? Name,string? PinCode,int RoleId);
    private sealed record MobileUserUpdateRequest(string? PinCode,int RoleId);
    /// <summary>
    /// UserId defaults to null, so an instance can be created from TargetEntityId alone.
    /// </summary>
    private sealed record MoveTableRequest(int TargetEntityId,int? UserId = null);
    private sealed record MobileTablePaymentRequest(int PaymentTypeId,decimal? Amount);
    private sealed record MobileOrderAdjustmentRequest(decimal Quantity);
}
}
