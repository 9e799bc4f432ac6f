/*
 * Immutable record of one table order line: amounts, lock, refund and gift flags, creator, states
 * and tags; Total is stored, not computed here.
 */
using System;

namespace CyviLia.App.Models
{
    public sealed record TableOrderRow(
        int OrderId, string OrderUid, string ProductName, string PortionName,
        decimal Quantity, decimal Price, decimal Total,
        bool IsLocked, bool IsRefunded, bool IsGifted,
        string CreatedUserName, DateTime CreatedDateTime,
        string OrderStates, string OrderTags);
}
