/*
 * Turns report models into fixed-width plain-text blocks. Each public formatter clamps the line
 * width, starts a `StringBuilder` with the shared header, and appends one or more lines per row.
 * It then writes a separator and totals, and ends with `Finish`. Amounts and quantities go through
 * `Money` and `Number`, and label/value pairs go through `TwoColumns`, which right-aligns the
 * value. The class keeps no state between calls.
 */
using System.Linq;
using System.Text;

namespace CyviLia.App.Services;

public static class MobileReportPrintFormatter
{
    /// <summary>
    /// The sales section lists plain row names. The payments section adds each row's percent when
    /// one is present, and a blank line separates the two sections.
    /// </summary>
    public static string FormatDayEnd(Models.MobileDayEndReport report, DateTime startDate, DateTime endDate, int charsPerLine)
    {
        // The requested width is clamped to 32–64 characters, so 80 becomes 64 and 0 becomes 32.
        var width = NormalizeWidth(charsPerLine);
        var lines = CreateHeader("GUN SONU HESABATI", startDate, endDate, width);
        AppendAmountSection(lines, "SATISLAR", report.SalesRows, report.SalesTotal, false, width);
        lines.AppendLine();
        AppendAmountSection(lines, "ODENISLER", report.RevenueRows, report.PaymentTotal, true, width);
        return Finish(lines);
    }

    public static string FormatProductSales(Models.MobileProductSalesReport report, DateTime startDate, DateTime endDate, int charsPerLine)
    {
        var width = NormalizeWidth(charsPerLine);
        var lines = CreateHeader("MEHSUL SATIS HESABATI", startDate, endDate, width);
        foreach (var row in report.Rows)
        {
            lines.AppendLine(TwoColumns(row.ProductName, Money(row.TotalAmount), width));
            // `TrimEnd` drops the trailing space left when `PortionName` is empty, so quantity 2.5
            // with no portion prints "  2.5".
            lines.AppendLine($"  {Number(row.Quantity)} {row.PortionName}".TrimEnd());
        }

        lines.AppendLine(new string('=', width));
        lines.AppendLine(TwoColumns("Toplam miqdar", Number(report.TotalQuantity), width));
        lines.AppendLine(TwoColumns("Toplam satis", Money(report.TotalAmount), width));
        return Finish(lines);
    }

    public static string FormatCash(Models.MobileCashReport report, DateTime startDate, DateTime endDate, int charsPerLine)
    {
        var width = NormalizeWidth(charsPerLine);
        var lines = CreateHeader("KASSA HESABATI", startDate, endDate, width);
        foreach (var row in report.Rows)
        {
            lines.AppendLine(TwoColumns(row.PaymentType, Money(row.TotalAmount), width));
            // The payment count is printed as-is, without `Number` formatting.
            lines.AppendLine($"  {row.Count} odenis");
        }

        lines.AppendLine(new string('=', width));
        lines.AppendLine(TwoColumns("Kassa cemi", Money(report.TotalAmount), width));
        return Finish(lines);
    }

    public static string FormatProfit(Models.ProfitReport report, DateTime startDate, DateTime endDate, int charsPerLine)
    {
        var width = NormalizeWidth(charsPerLine);
        var lines = CreateHeader("MENFEET HESABATI", startDate, endDate, width);
        foreach (var row in report.Rows)
        {
            lines.AppendLine(row.ProductName);
            lines.AppendLine(TwoColumns("  Satis", Money(row.SalesTotal), width));
            lines.AppendLine(TwoColumns("  Maya", Money(row.CostTotal), width));
            // The percent keeps up to two decimals, so 12.5 prints "12.5" and 10 prints "10".
            lines.AppendLine(TwoColumns("  Menfeet", $"{Money(row.Profit)} ({row.ProfitPercent:0.##}%)", width));
            lines.AppendLine(TwoColumns("  Miqdar", Number(row.SoldQuantity), width));
        }

        lines.AppendLine(new string('=', width));
        lines.AppendLine(TwoColumns("Toplam satis", Money(report.TotalSales), width));
        lines.AppendLine(TwoColumns("Toplam maya", Money(report.TotalCost), width));
        lines.AppendLine(TwoColumns("Toplam menfeet", Money(report.TotalProfit), width));
        lines.AppendLine(TwoColumns("Menfeet faizi", $"{report.TotalProfitPercent:0.##}%", width));
        return Finish(lines);
    }

    public static string FormatSimple(Models.MobileSimpleReport report, DateTime startDate, DateTime endDate, int charsPerLine)
    {
        var width = NormalizeWidth(charsPerLine);
        var lines = CreateHeader(report.Title, startDate, endDate, width);
        foreach (var row in report.Rows)
        {
            // When a row has no amount, the right column is empty and `TwoColumns` returns the
            // title alone.
            lines.AppendLine(TwoColumns(row.Title, row.Amount.HasValue ? Money(row.Amount.Value) : string.Empty, width));
            // `Subtitle` and `Detail` are joined with " | " after blank values are skipped. If
            // both are blank, no detail line is written.
            var detail = string.Join(" | ", new[] { row.Subtitle, row.Detail }.Where(value => !string.IsNullOrWhiteSpace(value)));
            if (!string.IsNullOrWhiteSpace(detail))
            {
                lines.AppendLine($"  {detail}");
            }

            if (row.Quantity.HasValue)
            {
                lines.AppendLine($"  Miqdar: {Number(row.Quantity.Value)}");
            }
        }

        // The separator and metrics appear only when there is at least one metric. A format of
        // "money", matched in any letter case, gives two decimals; any other format gives up to
        // three.
        if (report.Metrics.Count > 0)
        {
            lines.AppendLine(new string('=', width));
            foreach (var metric in report.Metrics)
            {
                var value = string.Equals(metric.Format, "money", StringComparison.OrdinalIgnoreCase)
                    ? Money(metric.Value)
                    : Number(metric.Value);
                lines.AppendLine(TwoColumns(metric.Label, value, width));
            }
        }

        return Finish(lines);
    }

    /// <summary>
    /// Two centered lines are followed by the start and end dates, each with minutes, and a dashed
    /// rule of the full width.
    /// </summary>
    private static StringBuilder CreateHeader(string title, DateTime startDate, DateTime endDate, int width)
    {
        var builder = new StringBuilder();
        builder.AppendLine(Center("SelviRo", width));
        builder.AppendLine(Center(title, width));
        builder.AppendLine($"Baslama: {startDate:dd.MM.yyyy HH:mm}");
        builder.AppendLine($"Bitis   : {endDate:dd.MM.yyyy HH:mm}");
        builder.AppendLine(new string('-', width));
        return builder;
    }

    /// <summary>
    /// Three empty lines are appended after the last content line before the text is returned.
    /// </summary>
    private static string Finish(StringBuilder builder)
    {
        builder.AppendLine();
        builder.AppendLine();
        builder.AppendLine();
        return builder.ToString();
    }

    /// <summary>
    /// With no rows, only the total line follows the title. Otherwise each row is written before
    /// the total.
    /// </summary>
    private static void AppendAmountSection(
        StringBuilder builder,
        string title,
        IReadOnlyList<Models.MobileReportAmountRow> rows,
        decimal total,
        bool showPercent,
        int width)
    {
        builder.AppendLine(title);
        if (rows.Count == 0)
        {
            builder.AppendLine(TwoColumns("  Toplam", Money(total), width));
            return;
        }

        foreach (var row in rows)
        {
            // The percent is shown only when the caller asks for it and the row has a value.
            var name = showPercent && row.Percent.HasValue
                ? $"  {row.Name} ({row.Percent.Value:0.##}%)"
                : $"  {row.Name}";
            builder.AppendLine(TwoColumns(name, Money(row.Amount), width));
        }

        builder.AppendLine(TwoColumns("  Toplam", Money(total), width));
    }

    private static int NormalizeWidth(int charsPerLine) => Math.Clamp(charsPerLine, 32, 64);

    private static string Center(string value, int width)
    {
        if (value.Length >= width)
        {
            return value;
        }

        // Only left padding is added, with odd spare space rounded down. For example, "SelviRo"
        // (8 chars) at width 32 gets 12 leading spaces.
        var left = (width - value.Length) / 2;
        return new string(' ', left) + value;
    }

    /// <summary>
    /// The right value is padded out so that it ends exactly at `width`. For example, "Toplam" (6)
    /// and "12.50" (5) at width 32 get 21 spaces between them. If the two would not fit with at
    /// least one space, the value is dropped and only the left text is returned.
    /// </summary>
    private static string TwoColumns(string left, string right, int width)
    {
        if (string.IsNullOrWhiteSpace(right))
        {
            return left;
        }

        if (left.Length + right.Length + 1 > width)
        {
            return left;
        }

        return left + new string(' ', width - left.Length - right.Length) + right;
    }

    /// <summary>
    /// Always two decimals, so 5 prints "5.00", using the current culture's decimal separator.
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.00");

    /// <summary>
    /// Up to three decimals with trailing zeros dropped, so 2.5000 prints "2.5" and 3 prints "3".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.###");
}
