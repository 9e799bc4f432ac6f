/*
 * Declares one async query that builds a profit report for a date range.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface IProfitReportService
{
    Task<ProfitReport> LoadProfitReportAsync(
        DateTime startDate,
        DateTime endDateExclusive,
        CancellationToken cancellationToken);
}
