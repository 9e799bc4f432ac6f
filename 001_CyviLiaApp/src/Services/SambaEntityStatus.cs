/*
 * Reads and writes the status JSON kept on entities and turns it into labels. Parse scans an array
 * of state objects for the one whose SN equals Status and returns its S text and D timestamp,
 * while BuildStateJson writes the same one-element shape back. Normalize strips accents and
 * uppercases text so IsBillRequested can match status wording however it is spelled. The SQL
 * helper picks a status name from the States table inside the caller's transaction.
 */
using System.Text;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services
{
    public static class SambaEntityStatus
    {
        public const string StatusName = "Status";
        public const string NewOrders = "Yeni Siparişler";
        public const string BillRequested = "Adisyon İstendi";
        public const string Available = "Available";

        public static SambaEntityStateInfo Parse(string? entityStates)
        {
            // Blank input, a non-array root, invalid JSON or no Status entry all give an empty
            // status and a null date.
            if (string.IsNullOrWhiteSpace(entityStates)) return new(string.Empty, null);

            try
            {
                using var document = JsonDocument.Parse(entityStates);
                if (document.RootElement.ValueKind != JsonValueKind.Array) return new(string.Empty, null);
                foreach (var item in document.RootElement.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var name = item.TryGetProperty("SN", out var nameElement) ? nameElement.GetString() : null;
                    // The name match ignores case, and only the first matching entry is used.
                    if (!string.Equals(name, StatusName, StringComparison.OrdinalIgnoreCase)) continue;
                    var status = item.TryGetProperty("S", out var statusElement) ? statusElement.GetString() ?? string.Empty : string.Empty;
                    var date = item.TryGetProperty("D", out var dateElement) ? ParseSambaDate(dateElement.GetString()) : null;
                    return new(status, date);
                }
            }
            catch (JsonException)
            {
                return new(string.Empty, null);
            }

            return new(string.Empty, null);
        }

        public static bool IsBillRequested(string? status)
        {
            var normalized = Normalize(status);
            // Normalize turns "Adisyon İstendi" into "ADISYON ISTENDI", so accented and plain
            // spellings both match, and Contains also accepts longer status texts.
            return normalized.Contains("ADISYON ISTENDI", StringComparison.Ordinal)
                || normalized.Contains("HESAP GONDERILDI", StringComparison.Ordinal);
        }

        public static string DisplayText(string? status, bool isOccupied, decimal remainingAmount)
        {
            if (!isOccupied) return "Boş";
            if (IsBillRequested(status)) return "Hesab göndərildi";
            // Any nonzero remaining amount, including a negative one, gives the unpaid label.
            return remainingAmount == 0
                ? "Ödənildi"
                : "Ödənmədi";
        }

        public static string BuildStateJson(string status, DateTime now)
        {
            var date = FormatSambaDate(now);
            // Produces [{"D":"\/Date(<ms><offset>)\/","S":status,"SN":"Status"}], the shape that
            // Parse reads back.
            return $"[{{\"D\":\"\\/Date({date})\\/\",\"S\":\"{status}\",\"SN\":\"{StatusName}\"}}]";
        }

        public static string Normalize(string? value)
        {
            var decomposed = (value ?? string.Empty).Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(decomposed.Length);
            foreach (var character in decomposed)
            {
                if (char.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
                builder.Append(character switch
                {
                    'ı' => 'i',
                    'İ' => 'I',
                    'ş' => 's',
                    'Ş' => 'S',
                    'ğ' => 'g',
                    'Ğ' => 'G',
                    'ü' => 'u',
                    'Ü' => 'U',
                    'ö' => 'o',
                    'Ö' => 'O',
                    'ç' => 'c',
                    'Ç' => 'C',
                    _ => character
                });
            }
            // Recomposing and then uppercasing with the invariant culture keeps the result free of
            // culture-specific casing rules.
            return builder.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
        }

        private static DateTime? ParseSambaDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var start = value.IndexOf("Date(", StringComparison.OrdinalIgnoreCase);
            if (start < 0) return null;
            start += "Date(".Length;
            var end = value.IndexOf(')', start);
            if (end <= start) return null;
            var raw = value[start..end];
            // The search for a sign starts at index 1, so the leading minus of a negative
            // millisecond value is not taken as an offset. For "1000+0300", offsetIndex is 4 and
            // the milliseconds are 1000.
            var offsetIndex = raw.IndexOfAny(new[] { '+', '-' }, 1);
            var millisecondsText = offsetIndex > 0 ? raw[..offsetIndex] : raw;
            if (!long.TryParse(millisecondsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds)) return null;
            // The offset text is discarded, and the UTC milliseconds are shown in this machine's
            // local time.
            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime;
        }

        private static string FormatSambaDate(DateTime value)
        {
            // A DateTime whose Kind is Local or Unspecified gets the local offset, and a UTC one
            // gets a zero offset. "zzz" gives text such as "+03:00", which becomes "+0300" once
            // the colon is removed.
            var local = new DateTimeOffset(value);
            var offset = local.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", string.Empty, StringComparison.Ordinal);
            return $"{local.ToUnixTimeMilliseconds()}{offset}";
        }
    }

    internal static class SambaEntityStatusSql
    {
        public static async Task<string> ReadAvailableStatusNameAsync(SqlConnection connection, SqlTransaction transaction, CancellationToken cancellationToken)
        {
            // The query skips blank names and both reserved status names. It prefers
            // white-coloured states, then states not shown on tickets, then the lowest Id.
            await using var command = new SqlCommand("""
SELECT TOP (1) COALESCE(Name, N'')
FROM States
WHERE GroupName = @groupName
  AND StateType = 0
  AND COALESCE(Name, N'') <> N''
  AND Name <> @newOrders
  AND Name <> @billRequested
ORDER BY
    CASE WHEN UPPER(COALESCE(Color, N'')) IN (N'WHITE', N'#FFFFFF', N'FFFFFF') THEN 0 ELSE 1 END,
    CASE WHEN COALESCE(ShowOnTicket, 0) = 0 THEN 0 ELSE 1 END,
    Id;
""", connection, transaction);
            command.Parameters.Add("@groupName", System.Data.SqlDbType.NVarChar).Value = SambaEntityStatus.StatusName;
            command.Parameters.Add("@newOrders", System.Data.SqlDbType.NVarChar).Value = SambaEntityStatus.NewOrders;
            command.Parameters.Add("@billRequested", System.Data.SqlDbType.NVarChar).Value = SambaEntityStatus.BillRequested;
            var value = await command.ExecuteScalarAsync(cancellationToken);
            // No row or a blank name falls back to Available, and a found name is trimmed.
            return value is string name && !string.IsNullOrWhiteSpace(name)
                ? name.Trim()
                : SambaEntityStatus.Available;
        }
    }
}
