/*
 * Writes and reads the JSON ticket-state array, where each entry holds a state name (SN), value
 * (S) and date (D). BuildStateJson emits a one-entry array under StateName. HasState scans a
 * stored array for an entry with that name and the given value. IsLocked is HasState with Locked.
 */
using System.Text.Json;

namespace CyviLia.App.Services;

internal static class SambaTicketStatus
{
    public const string StateName = "Durum";
    public const string Locked = "Kilitli";
    public const string Unpaid = "Ödenmedi";
    public const string Paid = "Ödendi";

    /// <summary>
    /// D uses the \/Date(ms+zone)\/ form from FormatSambaDate, and SV is always empty.
    /// </summary>
    public static string BuildStateJson(string status, DateTime changedAt) =>
        $"[{{\"D\":\"\\/Date({FormatSambaDate(changedAt)})\\/\",\"S\":\"{status}\",\"SN\":\"{StateName}\",\"SV\":\"\"}}]";

    public static bool IsLocked(string? ticketStates) => HasState(ticketStates, Locked);

    public static bool HasState(string? ticketStates, string state)
    {
        if (string.IsNullOrWhiteSpace(ticketStates))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(ticketStates);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var entry in document.RootElement.EnumerateArray())
            {
                // Entries lacking SN or S are skipped, and both matches ignore case.
                if (!entry.TryGetProperty("SN", out var name) ||
                    !entry.TryGetProperty("S", out var value))
                {
                    continue;
                }

                if (string.Equals(name.GetString(), StateName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(value.GetString(), state, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        catch (JsonException)
        {
            // Text that isn't valid JSON falls back to a case-insensitive substring search for the
            // value alone, without checking the state name.
            return ticketStates.Contains(state, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string FormatSambaDate(DateTime value)
    {
        // Local or Unspecified values take the machine's offset and Utc takes zero; "+04:00"
        // becomes "+0400" and follows the Unix milliseconds.
        var offset = new DateTimeOffset(value);
        var offsetText = offset.ToString("zzz").Replace(":", string.Empty, StringComparison.Ordinal);
        return $"{offset.ToUnixTimeMilliseconds()}{offsetText}";
    }
}
