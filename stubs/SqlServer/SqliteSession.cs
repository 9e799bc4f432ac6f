// Stand-in for SQL Server (the POS database), used here because no SQL Server can be had on this machine.
// SqliteSession is one TDS client's own SQLite connection (WAL, busy timeout, foreign keys off): it runs translated
// batches, keeps the client's transaction and NOCOUNT state, decides the column types of each buffered result set
// and writes results, row counts and errors as TDS tokens.
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace CyviLia.Stubs.SqlServer;

internal sealed class SqliteSession : IDisposable
{
    public static readonly IReadOnlyDictionary<string, object?> NoParameters = new Dictionary<string, object?>();

    /// <summary>
    /// With foreign_keys OFF, declared foreign keys are not enforced, unlike SQL Server. The
    /// sys_tables and sys_columns views give only object_id and name, far fewer columns than SQL
    /// Server's sys.tables and sys.columns. information_schema_columns gives DATA_TYPE as the full
    /// declared text, such as decimal(16,2), where SQL Server gives the bare type name and puts
    /// length, precision and scale in columns of their own.
    /// </summary>
    private static readonly string[] Setup =
    [
        "PRAGMA busy_timeout=10000",
        "PRAGMA journal_mode=WAL",
        "PRAGMA foreign_keys=OFF",
        "CREATE TEMP VIEW sys_tables AS SELECT rowid AS object_id, name COLLATE NOCASE AS name FROM main.sqlite_master WHERE type = 'table'",
        "CREATE TEMP VIEW sys_columns AS SELECT m.rowid AS object_id, p.name COLLATE NOCASE AS name FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'",
        "CREATE TEMP VIEW information_schema_tables AS SELECT 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM main.sqlite_master WHERE type = 'table'",
        "CREATE TEMP VIEW information_schema_columns AS SELECT 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME, p.type AS DATA_TYPE FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'",
    ];

    private static long s_lastTransactionId;
    private readonly SqliteConnection _connection;
    private readonly sqlite3 _db;
    private Dictionary<string, Dictionary<string, string>> _schema = new(StringComparer.OrdinalIgnoreCase);
    private long _schemaVersion = -1;
    private bool _noCount;
    private int _tranCount;
    private long _transactionId;

    public SqliteSession(string databaseFile)
    {
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString());
        _connection.Open();
        _db = _connection.Handle!;
        RegisterFunctions();
        foreach (var sql in Setup) Query(sql, NoParameters, null);
    }

    public void Dispose() => _connection.Dispose();

    public void Interrupt() => raw.sqlite3_interrupt(_db);

    /// <summary>Runs a script (the schema) and throws on the first error.</summary>
    public void RunScript(string sql)
    {
        var w = new TdsWriter();
        RunBatch(sql, NoParameters, w, rpc: false, () => false);
        if (w.FirstError is { } error) throw new InvalidOperationException(error);
    }

    /// <summary>Runs a SQL batch or the statement of sp_executesql (rpc) and writes the whole response.</summary>
    public void RunBatch(string sql, IReadOnlyDictionary<string, object?> parameters, TdsWriter w, bool rpc, Func<bool> attention)
    {
        try
        {
            RefreshSchema();
            foreach (var statement in new TSqlTranslator(_schema).Translate(sql))
            {
                if (attention()) return;
                Execute(statement, parameters, w, rpc ? TdsWriter.DoneInProc : TdsWriter.Done);
            }
        }
        catch (StandInException ex)
        {
            w.WriteError(ex.Message);
            CheckTransactionLost(w);
            w.WriteDone(rpc ? TdsWriter.DoneProc : TdsWriter.Done, TdsWriter.DoneError);
            return;
        }
        if (rpc)
        {
            w.WriteReturnStatus(0);
            w.WriteDone(TdsWriter.DoneProc, 0);
        }
        else if (w.HasDone) w.EndWithLastDone();
        else w.WriteDone(TdsWriter.Done, 0);
    }

    /// <summary>A transaction manager request: 5 begin, 7 commit, 8 rollback (optionally beginning a new one).</summary>
    public void RunTransactionRequest(int type, bool beginNew, TdsWriter w)
    {
        try
        {
            if (type == 7) Commit(w);
            else if (type == 8) Rollback(w);
            else if (type != 5) throw TSqlTranslator.Unsupported($"transaction manager request {type}");
            if (type == 5 || beginNew) Begin(w);
            w.WriteDone(TdsWriter.Done, 0);
        }
        catch (StandInException ex)
        {
            w.WriteError(ex.Message);
            w.WriteDone(TdsWriter.Done, TdsWriter.DoneError);
        }
    }

    /// <summary>The RESETCONNECTION request of a pooled connection: session options back to defaults, an open transaction
    /// rolled back unless the client asked to keep it.</summary>
    public void Reset(bool keepTransaction)
    {
        // Only NOCOUNT is put back in this stub; SQL Server's connection reset also restores the
        // other session SET options and drops the session's temporary tables.
        _noCount = false;
        if (keepTransaction || _tranCount == 0) return;
        _tranCount = 0;
        if (raw.sqlite3_get_autocommit(_db) == 0) Query("ROLLBACK", NoParameters, null);
    }

    /// <summary>SQLite rolls a transaction back by itself after some errors and interrupts; SqlClient hears of it.</summary>
    public void CheckTransactionLost(TdsWriter w)
    {
        if (_tranCount == 0 || raw.sqlite3_get_autocommit(_db) == 0) return;
        _tranCount = 0;
        w.WriteEnvChange(10, [], BitConverter.GetBytes(_transactionId));
    }

    private void Begin(TdsWriter w)
    {
        if (_tranCount++ > 0) return;
        try { Query("BEGIN IMMEDIATE", NoParameters, null); }
        catch { _tranCount = 0; throw; }
        _transactionId = Interlocked.Increment(ref s_lastTransactionId);
        w.WriteEnvChange(8, BitConverter.GetBytes(_transactionId), []);
    }

    private void Commit(TdsWriter w)
    {
        if (_tranCount == 0) throw new StandInException("The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (--_tranCount > 0) return;
        try { Query("COMMIT", NoParameters, null); }
        catch { _tranCount = 1; throw; }
        w.WriteEnvChange(9, [], BitConverter.GetBytes(_transactionId));
    }

    private void Rollback(TdsWriter w)
    {
        if (_tranCount == 0) throw new StandInException("The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        _tranCount = 0;
        if (raw.sqlite3_get_autocommit(_db) == 0) Query("ROLLBACK", NoParameters, null);
        w.WriteEnvChange(10, [], BitConverter.GetBytes(_transactionId));
    }

    private void Execute(Statement s, IReadOnlyDictionary<string, object?> parameters, TdsWriter w, byte doneToken)
    {
        switch (s.Kind)
        {
            case StatementKind.Nothing: return;
            case StatementKind.NoCount: _noCount = s.On; return;
            case StatementKind.Begin: Begin(w); break;
            case StatementKind.Commit: Commit(w); break;
            case StatementKind.Rollback: Rollback(w); break;
            case StatementKind.If:
                if (Query(s.Sql, parameters, null).Rows is [[1L]]) Execute(s.Body!, parameters, w, doneToken);
                return;
            default:
                var (columns, rows, changes, readOnly) = Query(s.Sql, parameters, s.Hints);
                if (columns != null) w.WriteResultSet(columns, rows);
                if (s.Verb is "CREATE" or "ALTER" or "DROP") _schemaVersion = -1;
                var command = (ushort)(readOnly ? 0xC1 : s.Verb switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" or "WITH" => 0xC5, _ => 0 });
                var counted = !_noCount && command != 0;
                w.WriteDone(doneToken, (ushort)(TdsWriter.DoneMore | (counted ? TdsWriter.DoneCount : 0)), command, counted ? (readOnly ? rows.Count : changes) : 0);
                return;
        }
        w.WriteDone(doneToken, TdsWriter.DoneMore);
    }

    private void RefreshSchema()
    {
        var version = (long)Query("PRAGMA schema_version", NoParameters, null).Rows[0][0]!;
        if (version == _schemaVersion) return;
        var schema = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        const string columns = "SELECT m.name, p.name, p.type FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'";
        foreach (var row in Query(columns, NoParameters, null).Rows)
        {
            var table = (string)row[0]!;
            if (!schema.TryGetValue(table, out var map)) schema[table] = map = new(StringComparer.OrdinalIgnoreCase);
            map[(string)row[1]!] = (string)row[2]!;
        }
        (_schema, _schemaVersion) = (schema, version);
    }

    private (List<Column>? Columns, List<object?[]> Rows, int Changes, bool ReadOnly) Query(
        string sql, IReadOnlyDictionary<string, object?> parameters, ColType?[]? hints)
    {
        if (raw.sqlite3_prepare_v2(_db, sql, out var stmt, out _) != raw.SQLITE_OK) throw Fail(sql);
        using (stmt)
        {
            for (var p = 1; p <= raw.sqlite3_bind_parameter_count(stmt); p++)
            {
                var name = raw.sqlite3_bind_parameter_name(stmt, p).utf8_to_string() ?? "?";
                if (!parameters.TryGetValue(name.ToLowerInvariant(), out var value))
                    throw new StandInException($"Must declare the scalar variable \"{name}\".");
                _ = value switch
                {
                    null => raw.sqlite3_bind_null(stmt, p),
                    long l => raw.sqlite3_bind_int64(stmt, p, l),
                    double d => raw.sqlite3_bind_double(stmt, p, d),
                    byte[] b => raw.sqlite3_bind_blob(stmt, p, b),
                    _ => raw.sqlite3_bind_text(stmt, p, System.Convert.ToString(value, CultureInfo.InvariantCulture)),
                };
            }
            var count = raw.sqlite3_column_count(stmt);
            var rows = new List<object?[]>();
            for (int rc; (rc = raw.sqlite3_step(stmt)) != raw.SQLITE_DONE;)
            {
                if (rc != raw.SQLITE_ROW) throw Fail(sql);
                var row = new object?[count];
                for (var i = 0; i < count; i++)
                {
                    row[i] = raw.sqlite3_column_type(stmt, i) switch
                    {
                        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, i),
                        raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, i),
                        raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, i).utf8_to_string(),
                        raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, i).ToArray(),
                        _ => null,
                    };
                }
                rows.Add(row);
            }
            List<Column>? columns = null;
            if (count > 0)
            {
                columns = [];
                for (var i = 0; i < count; i++)
                {
                    var name = raw.sqlite3_column_name(stmt, i).utf8_to_string() ?? "";
                    var declared = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
                    columns.Add(Describe(name, declared, hints?.Length > i ? hints[i] : null, rows, i));
                }
            }
            return (columns, rows, raw.sqlite3_changes(_db), raw.sqlite3_stmt_readonly(stmt) != 0);
        }
    }

    private StandInException Fail(string sql) => new($"{raw.sqlite3_errmsg(_db).utf8_to_string()} (SQLite, running: {sql})");

    /// <summary>A column keeps its declared type. A computed one takes the type its T-SQL expression tells (the hint:
    /// CAST; COUNT; SUM/AVG/MIN/MAX/ROUND/ABS/ISNULL/COALESCE of a column keep its type, AVG of a decimal gets scale 6;
    /// arithmetic or CASE with a decimal operand is decimal; SCOPE_IDENTITY() is numeric(38,0)), else the type its values
    /// show (StoredValues.Infer). The values are converted in place to what TdsWriter writes for that type.</summary>
    private static Column Describe(string name, string? declared, ColType? hint, List<object?[]> rows, int i)
    {
        var declaredType = ColType.Parse(declared);
        var type = declaredType ?? hint ?? StoredValues.Infer(rows.Select(r => r[i]));
        var converted = Convert(rows, i, type);
        if (converted is null && declaredType is null && hint is not null)
            converted = Convert(rows, i, type = StoredValues.Infer(rows.Select(r => r[i])));
        if (converted is null)
            throw new StandInException($"Column '{name}' holds a value that cannot be read as {declared ?? type.Kind.ToString()}.");
        for (var r = 0; r < rows.Count; r++) rows[r][i] = converted[r];
        if (type.Kind is ColKind.Text or ColKind.Binary && type.Size >= 0)
        {
            var longest = converted.Select(v => v is string s ? s.Length : v is byte[] b ? b.Length : 0).DefaultIfEmpty().Max();
            var limit = type.Kind == ColKind.Text ? 4000 : 8000;
            if (longest > type.Size) type = type with { Size = longest > limit ? -1 : limit };
        }
        return new Column(name, type);
    }

    private static object?[]? Convert(List<object?[]> rows, int i, ColType type)
    {
        var result = new object?[rows.Count];
        try
        {
            for (var r = 0; r < rows.Count; r++) result[r] = StoredValues.ToClr(rows[r][i], type);
            return result;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException or ArgumentException)
        {
            return null;
        }
    }

    // ---- functions the translator relies on ------------------------------------------------------------------

    private static object? N(object? value) => value is DBNull ? null : value;

    private void RegisterFunctions()
    {
        _connection.CreateFunction("getdate", () => StoredValues.Store(DateTime.Now));
        // SYSDATETIME gives the same millisecond text as GETDATE here, where SQL Server returns a
        // datetime2(7) with 100-nanosecond precision.
        _connection.CreateFunction("sysdatetime", () => StoredValues.Store(DateTime.Now));
        _connection.CreateFunction<object?, object?>("len", x => N(x) is { } v
            ? (long)System.Convert.ToString(v, CultureInfo.InvariantCulture)!.TrimEnd(' ').Length : null);
        // Any text other than "0", "false" or "False" gives 1 here, so "FALSE" and "abc" both
        // become 1. SQL Server reads 'TRUE' and 'FALSE' in any case and numeric text, and fails on
        // other strings.
        _connection.CreateFunction<object?, object?>("tobit", x => N(x) switch
        {
            null => null,
            long l => l != 0 ? 1L : 0L,
            double d => d != 0 ? 1L : 0L,
            var v => System.Convert.ToString(v, CultureInfo.InvariantCulture)!.Trim() is "0" or "false" or "False" ? 0L : 1L,
        });
        _connection.CreateFunction<object?, object?>("todatetime", x => StoredValues.ParseDate(N(x)) is { } d ? StoredValues.Store(d) : null);
        _connection.CreateFunction<object?, object?>("todate", x => StoredValues.ParseDate(N(x)) is { } d ? StoredValues.Store(d.Date) : null);
        // DATEADD and DATEDIFF know only year, month, day, hour, minute and second, with their
        // short forms. SQL Server also takes parts such as quarter, week and millisecond; those
        // throw Unsupported here.
        _connection.CreateFunction<string, object?, object?, object?>("dateadd", (part, n, x) =>
        {
            if (StoredValues.ParseDate(N(x)) is not { } d || N(n) is not { } amount) return null;
            var k = (int)System.Convert.ToDouble(amount, CultureInfo.InvariantCulture);
            return StoredValues.Store(DatePart(part) switch
            {
                "year" => d.AddYears(k),
                "month" => d.AddMonths(k),
                "day" => d.AddDays(k),
                "hour" => d.AddHours(k),
                "minute" => d.AddMinutes(k),
                "second" => d.AddSeconds(k),
                _ => throw TSqlTranslator.Unsupported($"DATEADD({part}, ...)"),
            });
        });
        _connection.CreateFunction<string, object?, object?, object?>("datediff", (part, x, y) =>
        {
            if (StoredValues.ParseDate(N(x)) is not { } a || StoredValues.ParseDate(N(y)) is not { } b) return null;
            long Boundaries(TimeSpan unit) => b.Ticks / unit.Ticks - a.Ticks / unit.Ticks;
            return DatePart(part) switch
            {
                "year" => (long)(b.Year - a.Year),
                "month" => (long)((b.Year - a.Year) * 12 + b.Month - a.Month),
                "day" => Boundaries(TimeSpan.FromDays(1)),
                "hour" => Boundaries(TimeSpan.FromHours(1)),
                "minute" => Boundaries(TimeSpan.FromMinutes(1)),
                "second" => Boundaries(TimeSpan.FromSeconds(1)),
                _ => throw TSqlTranslator.Unsupported($"DATEDIFF({part}, ...)"),
            };
        });
    }

    private static string DatePart(string part) => part.ToLowerInvariant() switch
    {
        "yy" or "yyyy" => "year",
        "mm" or "m" => "month",
        "dd" or "d" => "day",
        "hh" => "hour",
        "mi" or "n" => "minute",
        "ss" or "s" => "second",
        var p => p,
    };
}
