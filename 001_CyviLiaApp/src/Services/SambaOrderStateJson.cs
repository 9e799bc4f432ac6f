/*
 * Reads and updates order states stored as a JSON array string of objects whose SN field holds a
 * state name and S its state. HasState matches both fields, SetState updates or appends the entry
 * for a name and reserializes the array, and AddStateIfMissing calls SetState only when HasState
 * fails. Empty or unparsable input counts as an empty array.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyviLia.App.Services;

internal static class SambaOrderStateJson
{
    public const string StatusStateName = "Status";
    public const string GlobalStatusStateName = "GStatus";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Name and state are both compared case-insensitively, and elements that are not objects are
    /// skipped.
    /// </summary>
    public static bool HasState(string? orderStates, string stateName, string state)
    {
        foreach (var node in ParseArray(orderStates))
        {
            if (node is not JsonObject stateObject)
            {
                continue;
            }

            if (string.Equals(GetString(stateObject, "SN"), stateName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(GetString(stateObject, "S"), state, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static string AddStateIfMissing(
        string? orderStates,
        string stateName,
        string state,
        DateTime now,
        string stateValue = "",
        string ok = "001001")
    {
        // When the pair already exists, the input string comes back unchanged rather than
        // reserialized; the OK default here differs from SetState's.
        return HasState(orderStates, stateName, state)
            ? orderStates ?? "[]"
            : SetState(orderStates, stateName, state, now, stateValue, ok);
    }

    public static string SetState(
        string? orderStates,
        string stateName,
        string state,
        DateTime now,
        string stateValue = "",
        string ok = "000000")
    {
        // Entries are keyed by name alone, so the first entry with this SN is overwritten whatever
        // its S; unparsable input becomes a new single-entry array.
        var array = ParseArray(orderStates);
        var stateObject = FindStateObject(array, stateName);
        if (stateObject is null)
        {
            stateObject = new JsonObject();
            array.Add(stateObject);
        }

        stateObject["D"] = "/Date(" + FormatSambaDate(now) + ")/";
        stateObject["OK"] = ok;
        stateObject["S"] = state;
        stateObject["SN"] = stateName;
        stateObject["SV"] = stateValue;
        stateObject["U"] = 1;
        return array.ToJsonString(SerializerOptions);
    }

    private static JsonObject? FindStateObject(JsonArray array, string stateName)
    {
        foreach (var node in array)
        {
            if (node is not JsonObject stateObject)
            {
                continue;
            }

            if (string.Equals(GetString(stateObject, "SN"), stateName, StringComparison.OrdinalIgnoreCase))
            {
                return stateObject;
            }
        }

        return null;
    }

    private static string GetString(JsonObject stateObject, string key)
    {
        // A missing key or a JSON null reads as an empty string.
        return stateObject.TryGetPropertyValue(key, out var value) && value is not null
            ? value.GetValue<string>() ?? string.Empty
            : string.Empty;
    }

    private static JsonArray ParseArray(string? orderStates)
    {
        if (string.IsNullOrWhiteSpace(orderStates))
        {
            return [];
        }

        try
        {
            // Valid JSON that is not an array, such as an object, also yields an empty array.
            return JsonNode.Parse(orderStates) as JsonArray ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static string FormatSambaDate(DateTime value)
    {
        // With a local offset of +02:00, zzz gives +02:00, stripped to +0200 and appended to the
        // Unix milliseconds, for example 1700000000000+0200; a Utc-kind value gets +0000.
        var local = new DateTimeOffset(value);
        var offset = local.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", string.Empty, StringComparison.Ordinal);
        return local.ToUnixTimeMilliseconds() + offset;
    }
}
