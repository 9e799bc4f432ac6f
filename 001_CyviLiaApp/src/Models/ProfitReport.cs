/*
 * Holds a profit report for a date range: rows carry per-product quantity, cost, sales and profit
 * with display text, and the report recomputes its totals from the rows on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviLia.App.Models;

public sealed record ProfitReport(
    DateTime StartDate,
    DateTime EndDate,
    IReadOnlyList<ProfitReportRow> Rows)
{
    public decimal TotalSoldQuantity => Rows.Sum(row => row.SoldQuantity);
    public decimal TotalCost => Rows.Sum(row => row.CostTotal);
    public decimal TotalSales => Rows.Sum(row => row.SalesTotal);
    public decimal TotalProfit => Rows.Sum(row => row.Profit);

    /// <summary>
    /// Percent is profit over cost, e.g. cost 200 and profit 50 give 25; zero cost yields 0 rather
    /// than dividing by zero.
    /// </summary>
    public decimal TotalProfitPercent => TotalCost == 0m
        ? 0m
        : TotalProfit * 100m / TotalCost;
}

public sealed record ProfitReportRow(
    string GroupName,
    string ProductName,
    decimal SoldQuantity,
    decimal CostTotal,
    decimal SalesTotal,
    decimal Profit,
    decimal ProfitPercent)
{
    /// <summary>
    /// Shows up to three decimals with trailing zeros dropped, so 2.500 shows as 2.5.
    /// </summary>
    public string SoldQuantityText => SoldQuantity.ToString("0.###");
    public string CostTotalText => CostTotal.ToString("0.00");
    public string SalesTotalText => SalesTotal.ToString("0.00");
    public string ProfitText => Profit.ToString("0.00");
    public string ProfitPercentText => $"{ProfitPercent:0.##}%";
}
