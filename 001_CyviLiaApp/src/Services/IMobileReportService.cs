using CyviLia.App.Models;

namespace CyviLia.App.Services;

/// <summary>
/// Every range runs from startDate up to, but not including, endDateExclusive.
/// </summary>
public interface IMobileReportService
{
    Task<MobileDayEndReport> LoadDayEndReportAsync(DateTime startDate, DateTime endDateExclusive, CancellationToken cancellationToken);

    Task<MobileProductSalesReport> LoadProductSalesReportAsync(DateTime startDate, DateTime endDateExclusive, CancellationToken cancellationToken);

    Task<MobileCashReport> LoadCashReportAsync(DateTime startDate, DateTime endDateExclusive, CancellationToken cancellationToken);

    /// <summary>
    /// Refunds and gifts of the range, with their totals as metrics.
    /// </summary>
    Task<MobileSimpleReport> LoadSimpleReportAsync(DateTime startDate, DateTime endDateExclusive, CancellationToken cancellationToken);
}
