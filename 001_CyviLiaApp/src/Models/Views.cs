/*
 * Immutable records carry push notification content, device registrations and per-product stock
 * figures; the stock row adds text properties that format its numbers for display.
 */
using System;
using System.Collections.Generic;

namespace CyviLia.App.Models;

public sealed record PushNotificationMessage(
    string Title,
    string Body,
    IReadOnlyDictionary<string, string>? Data = null);

public sealed record PushDeviceRegistration(
    string Token,
    string? ClientId,
    string? ClientName,
    string? Platform,
    DateTimeOffset RegisteredAt,
    DateTimeOffset LastSeen);

public sealed record RemainingProductRow(
    int MenuItemId,
    string ProductName,
    decimal PurchasedQuantity,
    decimal SoldQuantity,
    decimal RemainingQuantity,
    decimal LastPurchasedQuantity,
    decimal SalePrice,
    decimal RemainingPurchaseTotal,
    decimal RemainingSaleTotal)
{
    /// <summary>
    /// Quantities print up to three decimals with trailing zeros dropped, so 2.500 gives "2.5" and
    /// 3 gives "3"; the separator follows the current culture.
    /// </summary>
    public string PurchasedQuantityText => PurchasedQuantity.ToString("0.###");
    public string SoldQuantityText => SoldQuantity.ToString("0.###");
    public string RemainingQuantityText => RemainingQuantity.ToString("0.###");
    public string LastPurchasedQuantityText => LastPurchasedQuantity.ToString("0.###");
    /// <summary>
    /// Money amounts always show two decimals, so 12.5 gives "12.50".
    /// </summary>
    public string SalePriceText => SalePrice.ToString("0.00");
    public string RemainingPurchaseTotalText => RemainingPurchaseTotal.ToString("0.00");
    public string RemainingSaleTotalText => RemainingSaleTotal.ToString("0.00");
}
