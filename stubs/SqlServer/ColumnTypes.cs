// Stand-in for SQL Server (the POS database), used here because no SQL Server can be had on this machine.
// The column types the stand-in reports to SqlClient, and the conversions between SQLite's stored values
// (datetimes as TEXT "yyyy-MM-dd HH:mm:ss.fff" in local time, decimals as REAL, bits as 0/1) and .NET values.
using System.Globalization;
using System.Text.RegularExpressions;

namespace CyviLia.Stubs.SqlServer;

internal enum ColKind { Int, Bit, Decimal, Float, Text, DateTime, DateTime2, Date, Binary, Guid }

/// <summary>Size: bytes for Int/Float, characters for Text, bytes for Binary; -1 means (max).</summary>
internal readonly record struct ColType(ColKind Kind, int Size = 0, byte Precision = 0, byte Scale = 0)
{
    public static readonly ColType Int4 = new(ColKind.Int, 4);
    public static readonly ColType Int8 = new(ColKind.Int, 8);
    public static readonly ColType Text = new(ColKind.Text, 4000);
    public static readonly ColType DateTime = new(ColKind.DateTime);
    public static ColType Decimal(int precision, int scale) => new(ColKind.Decimal, 17, (byte)precision, (byte)Math.Min(scale, 28));

    private static readonly Regex Declared = new(@"^\s*([a-z_0-9]+(?:\s+[a-z_]+)?)\s*(?:\(\s*(max|\d+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);

    /// <summary>Reads a SQL Server or SQLite type name such as "decimal(16,2)"; null when it is none the stand-in reports.</summary>
    public static ColType? Parse(string? declared)
    {
        var m = Declared.Match(declared ?? "");
        if (!m.Success) return null;
        var max = m.Groups[2].Value.Equals("max", StringComparison.OrdinalIgnoreCase);
        int? a = int.TryParse(m.Groups[2].Value, out var x) ? x : null;
        int? b = int.TryParse(m.Groups[3].Value, out var y) ? y : null;
        // A decimal or numeric with no precision gives decimal(18,2) in this stub, unlike SQL
        // Server, whose default is decimal(18,0). A character or binary type with no length gives
        // 4000 or 8000 here, where SQL Server gives 1 in a declaration and 30 in CAST.
        // smalldatetime is reported as datetime, so SQL Server's minute precision for it is not
        // kept.
        return m.Groups[1].Value.ToLowerInvariant() switch
        {
            "int" or "integer" => Int4,
            "bigint" => Int8,
            "smallint" => new ColType(ColKind.Int, 2),
            "tinyint" => new ColType(ColKind.Int, 1),
            "bit" => new ColType(ColKind.Bit, 1),
            "decimal" or "numeric" or "decimal_real" => Decimal(a ?? 18, b ?? (a is null ? 2 : 0)),
            "money" => Decimal(19, 4),
            "smallmoney" => Decimal(10, 4),
            "float" or "double" or "double precision" => new ColType(ColKind.Float, 8),
            "real" => new ColType(ColKind.Float, 4),
            "datetime" or "smalldatetime" => DateTime,
            "datetime2" => new ColType(ColKind.DateTime2),
            "date" => new ColType(ColKind.Date),
            "uniqueidentifier" => new ColType(ColKind.Guid, 16),
            "nvarchar" or "varchar" or "nchar" or "char" or "sysname" or "character varying" =>
                new ColType(ColKind.Text, max || a > 4000 ? -1 : a ?? 4000),
            "ntext" or "text" or "clob" => new ColType(ColKind.Text, -1),
            "varbinary" or "binary" => new ColType(ColKind.Binary, max || a > 8000 ? -1 : a ?? 8000),
            "blob" or "image" => new ColType(ColKind.Binary, -1),
            _ => null,
        };
    }
}

internal static class StoredValues
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    private static readonly Regex StoredDate = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");
    private static readonly string[] DateFormats =
    [
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "HH:mm:ss.FFFFFFF",
    ];

    /// <summary>
    /// Times are kept to the exact millisecond here, unlike SQL Server's datetime, which rounds to
    /// steps of .000, .003 and .007 seconds.
    /// </summary>
    public static string Store(DateTime value) => value.ToString(DateFormat, CultureInfo.InvariantCulture);

    public static bool IsStoredDate(string text) => text.Length == 23 && StoredDate.IsMatch(text);

    public static DateTime? ParseDate(object? value)
    {
        if (value is not string s) return null;
        s = s.Trim();
        if (System.DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return System.DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : null;
    }

    /// <summary>Converts a value read from SQLite to the .NET value written for a column of type t; throws when it can't.</summary>
    public static object? ToClr(object? value, ColType t)
    {
        if (value is null) return null;
        var inv = CultureInfo.InvariantCulture;
        switch (t.Kind)
        {
            case ColKind.Int:
                long l = value switch
                {
                    long x => x,
                    double d when d == Math.Truncate(d) && Math.Abs(d) < 9.2e18 => (long)d,
                    string s => long.Parse(s.Trim(), inv),
                    _ => throw new FormatException(),
                };
                var fits = t.Size switch { 1 => l is >= 0 and <= 255, 2 => l is >= short.MinValue and <= short.MaxValue, 4 => l is >= int.MinValue and <= int.MaxValue, _ => true };
                return fits ? l : throw new OverflowException();
            case ColKind.Bit:
                return value switch
                {
                    long x => x != 0,
                    double d => d != 0,
                    string s when s.Trim() is "1" or "0" => s.Trim() == "1",
                    string s => bool.Parse(s.Trim()),
                    _ => throw new FormatException(),
                };
            case ColKind.Decimal:
                decimal m = value switch
                {
                    long x => x,
                    double d => (decimal)d,
                    string s => decimal.Parse(s.Trim(), NumberStyles.Float, inv),
                    _ => throw new FormatException(),
                };
                return Math.Round(m, t.Scale, MidpointRounding.AwayFromZero);
            case ColKind.Float:
                return value switch { long x => (double)x, double d => d, string s => double.Parse(s.Trim(), inv), _ => throw new FormatException() };
            case ColKind.Text:
                return value switch { string s => s, long x => x.ToString(inv), double d => d.ToString("R", inv), _ => throw new FormatException() };
            case ColKind.DateTime or ColKind.DateTime2 or ColKind.Date:
                var date = ParseDate(value) ?? throw new FormatException();
                return t.Kind == ColKind.Date ? date.Date : date;
            case ColKind.Binary:
                return value as byte[] ?? throw new FormatException();
            default:
                return value switch { string s => Guid.Parse(s), byte[] { Length: 16 } g => new Guid(g), _ => throw new FormatException() };
        }
    }

    /// <summary>The type of a computed column, from all its values: integers give int (bigint out of int range), any real
    /// gives decimal, text gives nvarchar or, when every value is in the stored datetime format, datetime.</summary>
    public static ColType Infer(IEnumerable<object?> values)
    {
        bool anyInt = false, anyReal = false, anyText = false, anyBlob = false, allDates = true, big = false;
        int scale = 0;
        foreach (var v in values)
        {
            switch (v)
            {
                case long l: anyInt = true; big |= l is < int.MinValue or > int.MaxValue; break;
                case double d:
                    anyReal = true;
                    try { scale = Math.Max(scale, (decimal.GetBits((decimal)d)[3] >> 16) & 0xFF); } catch (OverflowException) { }
                    break;
                case string s: anyText = true; allDates &= IsStoredDate(s); break;
                case byte[]: anyBlob = true; break;
            }
        }
        if (anyBlob && !anyText && !anyInt && !anyReal) return new ColType(ColKind.Binary, -1);
        if (anyText) return allDates && !anyInt && !anyReal && !anyBlob ? ColType.DateTime : ColType.Text;
        if (anyReal) return ColType.Decimal(38, Math.Min(scale, 10));
        if (anyInt) return big ? ColType.Int8 : ColType.Int4;
        return ColType.Text;
    }
}
