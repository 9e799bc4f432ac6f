/*
 * Defines private data shapes for direct kitchen printing and a method that adds a placeholder
 * print job row. Rendered tasks pair a printer map with its orders and rendered output. The
 * accumulator collects orders for one map before rendering. The queue method writes one row to
 * dbo.OM_PrintJob through the caller's open connection.
 */
using Microsoft.Data.SqlClient;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;

namespace CyviLia.App.Services
{
    public sealed partial class PosPrintService : IPosPrintService
    {
        private sealed record DirectKitchenRenderedTask(
            DirectKitchenPrinterMap Map,
            IReadOnlyList<DirectKitchenOrder> Orders,
            string Content,
            bool IsHtml,
            IReadOnlyList<string> UnsupportedTags);

        /// <summary>
        /// The map is fixed at construction, while the Orders list stays mutable so orders can be
        /// added to it one at a time.
        /// </summary>
        private sealed class DirectKitchenPrintTaskAccumulator
        {
            public DirectKitchenPrintTaskAccumulator(DirectKitchenPrinterMap map)
            {
                Map = map;
            }

            public DirectKitchenPrinterMap Map { get; }
            public List<DirectKitchenOrder> Orders { get; } = new();
        }

        private sealed record NameValue(string Key, string Value);

        private sealed record RuleConstraint(string L, string N, string O, string R);

        [SupportedOSPlatform("windows")]
        public async Task<bool> EnsureKitchenPrintQueueAsync(SqlConnection connection, string printJobName, CancellationToken cancellationToken)
        {
            // Each call inserts a new row without checking whether a job with this name already
            // exists.
            await using var command = new SqlCommand(@"
INSERT INTO dbo.OM_PrintJob
(
    Data,
    PrintedCounter,
    Enabled,
    Performed,
    PrintJobName
)
VALUES
(
    @data,
    @printedCounter,
    @enabled,
    @performed,
    @printJobName
);", connection);

            // A size of -1 maps to nvarchar(max). With Enabled and Performed set to false and the
            // counter at 0, the row starts inactive.
            command.Parameters.Add("@data", System.Data.SqlDbType.NVarChar, -1).Value = "BEGIN{}";
            command.Parameters.Add("@printedCounter", System.Data.SqlDbType.Int).Value = 0;
            command.Parameters.Add("@enabled", System.Data.SqlDbType.Bit).Value = false;
            command.Parameters.Add("@performed", System.Data.SqlDbType.Bit).Value = false;
            command.Parameters.Add("@printJobName", System.Data.SqlDbType.NVarChar, 255).Value = printJobName;

            var inserted = await command.ExecuteNonQueryAsync(cancellationToken);
            // ExecuteNonQueryAsync returns the affected row count, so a successful single-row
            // insert reports 1 and yields true.
            return inserted > 0;
        }
    }
}
