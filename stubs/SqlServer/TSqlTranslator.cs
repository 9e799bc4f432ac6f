// Stand-in for SQL Server (the POS database), used here because no SQL Server can be had on this machine.
// TSqlTranslator rewrites the T-SQL that SqlClient sends into SQLite statements. It is a small tokenizer-based
// rewriter (the tokenizer skips string literals and comments), not a parser. Supported constructs:
//   Batches      statements separated by ';' (SET ... ON/OFF and transaction statements need none after them);
//                -- and /* */ comments; @parameters (names case-insensitive).
//   Names        [bracketed] names, dbo. prefixes, N'...' literals.
//   SELECT       TOP (n) / TOP n / TOP (@p), also in subqueries -> LIMIT at the end of that SELECT;
//                COALESCE, CASE, UPPER, LOWER, LTRIM, RTRIM, ABS, ROUND, LIKE, EXISTS, IN, UNION ALL, LEFT JOIN,
//                GROUP BY, HAVING, WITH (CTE), IIF pass through as SQLite runs them.
//   Functions    ISNULL(a, b) -> ifnull; SCOPE_IDENTITY(), @@IDENTITY -> last_insert_rowid() (read as numeric(38,0),
//                as SQL Server returns them); GETDATE(), SYSDATETIME() (local time in the stored format), LEN(x),
//                DATEADD(part, n, x), DATEDIFF(part, a, b) with part year|month|day|hour|minute|second run as functions
//                registered on the SQLite connection (SqliteSession).
//   CAST        CAST(x AS t) for t = int, bigint, smallint, tinyint, bit, decimal/numeric(p,s), money, float, real,
//                (n)(var)char(n|max), ntext, date (-> midnight in the stored format), datetime, datetime2,
//                smalldatetime, uniqueidentifier, varbinary.
//   DML          INSERT/UPDATE/DELETE ... OUTPUT INSERTED.col[, ...] (DELETED.col on DELETE) -> RETURNING.
//   DDL          CREATE TABLE / ALTER TABLE t ADD col type: int IDENTITY(1,1) [PRIMARY KEY] -> INTEGER PRIMARY KEY
//                AUTOINCREMENT; decimal(p,s)/numeric/money -> decimal_real(p,s) (REAL storage, p and s kept for
//                reading); (n)varchar(max) -> ntext; varbinary(max) -> blob; text columns get COLLATE NOCASE (SQL
//                Server's default collation ignores case); CLUSTERED/NONCLUSTERED and ON [PRIMARY] are dropped.
//   Guards       IF <condition> <one statement>, the condition using OBJECT_ID(N'name'[, N'U']) IS [NOT] NULL or
//                [NOT] EXISTS (SELECT ... FROM sys.tables | sys.columns | INFORMATION_SCHEMA.TABLES |
//                INFORMATION_SCHEMA.COLUMNS ...), which are views on the SQLite schema.
//   Session      SET NOCOUNT ON|OFF (suppresses row counts); SET XACT_ABORT, ANSI_NULLS, QUOTED_IDENTIFIER,
//                ANSI_WARNINGS, ARITHABORT, ANSI_PADDING, CONCAT_NULL_YIELDS_NULL ON|OFF and SET TRANSACTION
//                ISOLATION LEVEL ... (dropped); BEGIN TRAN[SACTION], COMMIT [TRAN[SACTION]], ROLLBACK [TRAN[SACTION]].
// Known unsupported constructs fail with "The SQL Server stand-in does not support ...": DECLARE, SET @var, EXEC,
// MERGE, WHILE, BEGIN ... END blocks, IF ... ELSE, other @@ variables, TOP in UPDATE/DELETE or before UNION,
// TOP PERCENT/WITH TIES, OUTPUT ... INTO, DELETED in the OUTPUT of UPDATE, ALTER TABLE ADD of several columns. Anything else goes to SQLite as written and SQLite's error message comes back.
namespace CyviLia.Stubs.SqlServer;

internal enum StatementKind { Sql, Nothing, NoCount, Begin, Commit, Rollback, If }

internal sealed class Statement
{
    public StatementKind Kind { get; init; }
    public string Sql { get; init; } = "";   // SQLite text; for If the condition query
    public string Verb { get; init; } = "";  // first T-SQL keyword, upper case
    public bool On { get; init; }
    public Statement? Body { get; init; }
    public ColType?[]? Hints { get; init; } // types of computed select-list items, where the T-SQL tells them
}

/// <summary>An error raised by the stand-in itself; it reaches the client as a SqlException with this message.</summary>
internal sealed class StandInException(string message) : Exception(message);

/// <summary>Kind: w word, p @parameter, s 'string', q "quoted name", n number, o operator, r generated text.</summary>
internal readonly record struct Tok(char Kind, string Text)
{
    public bool Is(string s) => Kind is 'w' or 'o' && string.Equals(Text, s, StringComparison.OrdinalIgnoreCase);
    public bool IsName => Kind is 'w' or 'q';
    public string Name => Kind == 'q' ? Text[1..^1].Replace("\"\"", "\"") : Text;
}

internal sealed class TSqlTranslator(IReadOnlyDictionary<string, Dictionary<string, string>> schema)
{
    private static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "WITH", "SET", "IF", "ELSE", "BEGIN",
        "COMMIT", "ROLLBACK", "DECLARE", "EXEC", "EXECUTE", "MERGE", "TRUNCATE", "WHILE", "PRINT", "RETURN", "SAVE",
    };

    private static readonly HashSet<string> NotAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "ON", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "CROSS", "FULL", "GROUP", "ORDER", "HAVING", "UNION",
        "SET", "OUTPUT", "VALUES", "SELECT", "WITH", "DEFAULT", "EXCEPT", "INTERSECT",
    };

    public static StandInException Unsupported(string what) => new($"The SQL Server stand-in does not support {what}.");

    public List<Statement> Translate(string sql)
    {
        var t = Tokenize(sql);
        var result = new List<Statement>();
        for (var i = 0; i < t.Count;)
        {
            if (t[i].Is(";")) i++;
            else result.Add(ReadStatement(t, ref i));
        }
        return result;
    }

    private static Tok At(List<Tok> t, int i) => i >= 0 && i < t.Count ? t[i] : new Tok('o', "");

    private Statement ReadStatement(List<Tok> t, ref int i)
    {
        var verb = t[i].Kind == 'w' ? t[i].Text.ToUpperInvariant() : "";
        switch (verb)
        {
            case "SET":
                var optionText = At(t, i + 1).Text;
                var option = optionText.ToUpperInvariant();
                if (option == "TRANSACTION" && At(t, i + 2).Is("ISOLATION"))
                {
                    i += 4;
                    if (At(t, i).Is("READ") || At(t, i).Is("REPEATABLE")) i++;
                    i++;
                    return new Statement { Kind = StatementKind.Nothing };
                }
                if (At(t, i + 2).Is("ON") || At(t, i + 2).Is("OFF"))
                {
                    var on = At(t, i + 2).Is("ON");
                    i += 3;
                    if (option == "NOCOUNT") return new Statement { Kind = StatementKind.NoCount, On = on };
                    if (option is "XACT_ABORT" or "ANSI_NULLS" or "QUOTED_IDENTIFIER" or "ANSI_WARNINGS" or "ARITHABORT"
                        or "ANSI_PADDING" or "CONCAT_NULL_YIELDS_NULL") return new Statement { Kind = StatementKind.Nothing };
                }
                throw Unsupported("SET " + optionText);
            case "BEGIN":
                if (!At(t, i + 1).Is("TRAN") && !At(t, i + 1).Is("TRANSACTION")) throw Unsupported("BEGIN ... END blocks");
                i += 2;
                SkipTransactionName(t, ref i);
                return new Statement { Kind = StatementKind.Begin };
            case "COMMIT" or "ROLLBACK":
                i++;
                if (At(t, i).Is("TRAN") || At(t, i).Is("TRANSACTION") || At(t, i).Is("WORK")) i++;
                SkipTransactionName(t, ref i);
                return new Statement { Kind = verb == "COMMIT" ? StatementKind.Commit : StatementKind.Rollback };
            case "IF":
                var start = ++i;
                for (var depth = 0; i < t.Count && !(depth == 0 && t[i].Kind == 'w' && StatementStarts.Contains(t[i].Text)); i++)
                    depth += t[i].Is("(") ? 1 : t[i].Is(")") ? -1 : 0;
                if (i >= t.Count) throw Unsupported("IF without a statement");
                var condition = Rewrite(t.GetRange(start, i - start), "IF");
                var body = ReadStatement(t, ref i);
                if (body.Kind != StatementKind.Sql) throw Unsupported("IF around " + body.Kind.ToString().ToUpperInvariant());
                return new Statement { Kind = StatementKind.If, Sql = $"SELECT CASE WHEN {condition} THEN 1 ELSE 0 END", Body = body };
        }
        var first = i;
        for (var depth = 0; i < t.Count && !(depth == 0 && t[i].Is(";")); i++)
            depth += t[i].Is("(") ? 1 : t[i].Is(")") ? -1 : 0;
        return TranslateStatement(t.GetRange(first, i - first), verb);
    }

    private static void SkipTransactionName(List<Tok> t, ref int i)
    {
        if (i < t.Count && (t[i].Kind is 'p' or 'q' || t[i].Kind == 'w' && !StatementStarts.Contains(t[i].Text))) i++;
    }

    private Statement TranslateStatement(List<Tok> t, string verb)
    {
        if (verb is "DECLARE" or "EXEC" or "EXECUTE" or "MERGE" or "WHILE" or "PRINT" or "RETURN" or "ELSE" or "SAVE")
            throw Unsupported(verb);
        if (verb is "UPDATE" or "DELETE" && At(t, 1).Is("TOP")) throw Unsupported("TOP in " + verb);
        var aliases = Aliases(t);
        ColType?[]? hints = null;
        if (verb is "SELECT" or "WITH" && FindTop(t, 0, "SELECT") is var s and >= 0)
        {
            var i = s + 1;
            if (At(t, i).Is("DISTINCT") || At(t, i).Is("ALL")) i++;
            if (At(t, i).Is("TOP")) i = At(t, i + 1).Is("(") ? Close(t, i + 1) + 1 : i + 2;
            var end = FindTop(t, i, "FROM", "WHERE", "GROUP", "ORDER", "UNION", "EXCEPT", "INTERSECT", "INTO", "HAVING");
            hints = Hints(t, i, end < 0 ? t.Count : end, aliases);
        }
        else if (OutputRange(t, verb) is var (o, e) && o >= 0)
        {
            var target = t.FindIndex(1, x => x.IsName && !x.Is("INTO") && !x.Is("FROM") && x.Name != "dbo");
            if (target >= 0) aliases["INSERTED"] = aliases["DELETED"] = t[target].Name;
            hints = Hints(t, o + 1, e, aliases);
        }
        return new Statement { Kind = StatementKind.Sql, Sql = Rewrite(t, verb), Verb = verb, Hints = hints };
    }

    // ---- rewriting ------------------------------------------------------------------------------------------

    private string Rewrite(List<Tok> source, string verb)
    {
        var t = new List<Tok>(source);
        for (var i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.IsName && k.Name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && At(t, i + 1).Is("."))
            {
                t.RemoveRange(i--, 2);
                continue;
            }
            if (k.Kind != 'w') continue;
            var call = At(t, i + 1).Is("(");
            switch (k.Text.ToUpperInvariant())
            {
                case "SYS" or "INFORMATION_SCHEMA" when At(t, i + 1).Is("."):
                    var view = $"{k.Text}_{At(t, i + 2).Text}".ToLowerInvariant();
                    if (view is not ("sys_tables" or "sys_columns" or "information_schema_tables" or "information_schema_columns"))
                        throw Unsupported($"{k.Text}.{At(t, i + 2).Text}");
                    t.RemoveRange(i, 3);
                    t.Insert(i, new Tok('r', view));
                    break;
                case "ISNULL" when call: t[i] = new Tok('w', "ifnull"); break;
                case "SCOPE_IDENTITY" when call: t[i] = new Tok('w', "last_insert_rowid"); break;
                case "@@IDENTITY": t[i] = new Tok('r', "last_insert_rowid()"); break;
                case var v when v.StartsWith("@@"): throw Unsupported(k.Text);
                case "DATEADD" or "DATEDIFF" when call && At(t, i + 2).Kind == 'w':
                    t[i + 2] = new Tok('s', $"'{t[i + 2].Text.ToLowerInvariant()}'");
                    break;
                case "CAST" when call: Cast(t, i); break;
                case "OBJECT_ID" when call:
                    var close = Close(t, i + 1);
                    if (At(t, i + 2).Kind != 's') throw Unsupported("OBJECT_ID of anything but a literal name");
                    // Only the last dot-separated part of the literal is matched, so any schema or
                    // database prefix is ignored. The optional second argument is removed with the
                    // rest of the call, and the lookup accepts a table or a view either way. SQL
                    // Server resolves the full name and, given N'U', returns NULL for a view.
                    var name = t[i + 2].Text[1..^1].Replace("''", "'").Split('.')[^1].Trim('[', ']', '"').Replace("'", "''");
                    t.RemoveRange(i, close - i + 1);
                    t.Insert(i, new Tok('r', $"(SELECT rowid FROM main.sqlite_master WHERE type IN ('table', 'view') AND name = '{name}' COLLATE NOCASE)"));
                    break;
                case "SELECT": Top(t, i); break;
                case "CLUSTERED" or "NONCLUSTERED": t.RemoveAt(i--); break;
            }
        }
        if (verb == "CREATE" && At(t, 1).Is("TABLE")) CreateTable(t);
        if (verb == "ALTER" && At(t, 1).Is("TABLE") && At(t, 3).Is("ADD"))
        {
            if (FindTop(t, 4, ",") >= 0) throw Unsupported("ALTER TABLE ADD of several columns");
            var identity = false;
            var column = MapColumn(t.GetRange(4, t.Count - 4), ref identity);
            t.RemoveRange(4, t.Count - 4);
            t.Add(new Tok('w', "COLUMN"));
            t.AddRange(column);
        }
        if (OutputRange(t, verb) is var (o, e) && o >= 0)
        {
            if (FindTop(t, o, "INTO") is var into and >= 0 && into < e) throw Unsupported("OUTPUT ... INTO");
            var items = t.GetRange(o + 1, e - o - 1);
            for (var j = 0; j < items.Count; j++)
            {
                if (!(items[j].Is("INSERTED") || items[j].Is("DELETED")) || !At(items, j + 1).Is(".")) continue;
                if (items[j].Is("DELETED") && verb != "DELETE") throw Unsupported("DELETED in the OUTPUT of " + verb);
                items.RemoveRange(j, 2);
            }
            t.RemoveRange(o, e - o);
            t.Add(new Tok('w', "RETURNING"));
            t.AddRange(items);
        }
        return string.Join(" ", t.Select(x => x.Text));
    }

    private static (int Start, int End) OutputRange(List<Tok> t, string verb)
    {
        if (verb is not ("INSERT" or "UPDATE" or "DELETE")) return (-1, -1);
        var o = FindTop(t, 0, "OUTPUT");
        if (o < 0) return (-1, -1);
        var e = verb == "INSERT" ? FindTop(t, o, "VALUES", "SELECT", "DEFAULT") : FindTop(t, o, "FROM", "WHERE");
        return (o, e < 0 ? t.Count : e);
    }

    private static void Top(List<Tok> t, int select)
    {
        var j = select + 1;
        if (At(t, j).Is("DISTINCT") || At(t, j).Is("ALL")) j++;
        if (!At(t, j).Is("TOP")) return;
        var argEnd = At(t, j + 1).Is("(") ? Close(t, j + 1) + 1 : j + 2;
        if (At(t, argEnd).Is("PERCENT") || At(t, argEnd).Is("WITH")) throw Unsupported("TOP PERCENT / WITH TIES");
        var limit = t.GetRange(j + 1, argEnd - j - 1);
        t.RemoveRange(j, argEnd - j);
        var end = select + 1;
        for (var depth = 0; end < t.Count; end++)
        {
            if (t[end].Is("(")) depth++;
            else if (t[end].Is(")") && depth-- == 0) break;
            else if (depth == 0 && (t[end].Is("UNION") || t[end].Is("EXCEPT") || t[end].Is("INTERSECT"))) throw Unsupported("TOP before UNION");
        }
        t.InsertRange(end, [new Tok('w', "LIMIT"), .. limit]);
    }

    private static void Cast(List<Tok> t, int i)
    {
        var close = Close(t, i + 1);
        var asAt = -1;
        for (int j = i + 2, depth = 0; j < close; j++)
        {
            depth += t[j].Is("(") ? 1 : t[j].Is(")") ? -1 : 0;
            if (depth == 0 && t[j].Is("AS")) asAt = j;
        }
        if (asAt < 0) throw Unsupported("CAST without AS");
        var replacement = CastTo(t.GetRange(i + 2, asAt - i - 2), t.GetRange(asAt + 1, close - asAt - 1));
        t.RemoveRange(i, close - i + 1);
        t.InsertRange(i, replacement);
    }

    private static List<Tok> CastTo(List<Tok> expr, List<Tok> typeTokens)
    {
        var typeName = string.Concat(typeTokens.Select(x => x.Text));
        var type = ColType.Parse(typeName) ?? throw Unsupported("CAST to " + typeName);
        List<Tok> Call(string f, params Tok[] extra) => [new('r', f), new('o', "("), .. expr, .. extra, new('o', ")")];
        List<Tok> SqliteCast(string to) => Call("cast", new Tok('w', "AS"), new Tok('w', to));
        return type.Kind switch
        {
            ColKind.Int => SqliteCast("INTEGER"),
            ColKind.Bit => Call("tobit"),
            ColKind.Decimal => [new('r', "round"), new('o', "("), .. SqliteCast("REAL"), new('o', ","), new('n', type.Scale.ToString()), new('o', ")")],
            ColKind.Float => SqliteCast("REAL"),
            ColKind.Text or ColKind.Guid => SqliteCast("TEXT"),
            ColKind.Binary => SqliteCast("BLOB"),
            ColKind.Date => Call("todate"),
            _ => Call("todatetime"),
        };
    }

    private static void CreateTable(List<Tok> t)
    {
        var open = t.FindIndex(x => x.Is("("));
        if (open < 0) return;
        var close = Close(t, open);
        var segments = SplitTop(t, open + 1, close);
        var identity = false;
        for (var s = 0; s < segments.Count; s++)
        {
            if (segments[s].Count == 0) continue;
            var first = segments[s][0];
            if (!(first.Is("CONSTRAINT") || first.Is("PRIMARY") || first.Is("UNIQUE") || first.Is("FOREIGN") || first.Is("CHECK") || first.Is("INDEX")))
                segments[s] = MapColumn(segments[s], ref identity);
        }
        if (identity) segments.RemoveAll(x => x.Count > 0 && (x[0].Is("CONSTRAINT") || x[0].Is("PRIMARY")) && x.Any(y => y.Is("PRIMARY")));
        t.RemoveRange(open + 1, t.Count - open - 1);
        for (var s = 0; s < segments.Count; s++)
        {
            if (s > 0) t.Add(new Tok('o', ","));
            t.AddRange(segments[s]);
        }
        t.Add(new Tok('o', ")"));
    }

    private static List<Tok> MapColumn(List<Tok> c, ref bool identity)
    {
        if (c.Count < 2) return c;
        var end = 2;
        var args = "";
        if (At(c, 2).Is("(")) { var close = Close(c, 2); args = string.Concat(c.GetRange(3, close - 3).Select(x => x.Text)); end = close + 1; }
        var max = args.Equals("max", StringComparison.OrdinalIgnoreCase);
        var rest = c.GetRange(end, c.Count - end);
        var type = c[1].Text.ToLowerInvariant();
        var withArgs = c[1].Text + (args == "" ? "" : $"({args})");
        string replacement;
        switch (type)
        {
            // A bare decimal or numeric becomes decimal_real(18,2) here. SQL Server reads a
            // decimal with no precision or scale as decimal(18,0).
            case "decimal" or "numeric": replacement = $"decimal_real({(args == "" ? "18,2" : args)})"; break;
            case "money": replacement = "decimal_real(19,4)"; break;
            case "smallmoney": replacement = "decimal_real(10,4)"; break;
            case "varbinary" or "binary" or "image": replacement = max || type == "image" ? "blob" : withArgs; break;
            case "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" or "sysname":
                replacement = max ? "ntext" : withArgs;
                var collate = rest.FindIndex(x => x.Is("COLLATE"));
                if (collate < 0) rest.InsertRange(0, [new Tok('w', "COLLATE"), new Tok('w', "NOCASE")]);
                else rest[collate + 1] = new Tok('w', rest[collate + 1].Text.Contains("_CI", StringComparison.OrdinalIgnoreCase) ? "NOCASE" : "BINARY");
                break;
            case "int" or "bigint" or "integer" when rest.Count > 0 && rest[0].Is("IDENTITY"):
                identity = true;
                // The IDENTITY seed and increment are dropped with their parentheses, so
                // IDENTITY(100,5) numbers rows 1, 2, 3 as AUTOINCREMENT does. SQL Server would
                // start at 100 and step by 5.
                rest.RemoveRange(0, At(rest, 1).Is("(") ? Close(rest, 1) + 1 : 1);
                rest.RemoveAll(x => x.Is("PRIMARY") || x.Is("KEY"));
                replacement = "INTEGER PRIMARY KEY AUTOINCREMENT";
                break;
            default: replacement = withArgs; break;
        }
        return [c[0], new Tok('r', replacement), .. rest];
    }

    // ---- column types of computed select-list items ----------------------------------------------------------

    private Dictionary<string, string> Aliases(List<Tok> t)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < t.Count; i++)
        {
            if (!(t[i].Is("FROM") || t[i].Is("JOIN") || t[i].Is("INTO") || i == 0 && t[i].Is("UPDATE"))) continue;
            var j = i + 1;
            if (At(t, j).IsName && At(t, j).Name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && At(t, j + 1).Is(".")) j += 2;
            if (!At(t, j).IsName || !schema.ContainsKey(t[j].Name)) continue;
            var table = t[j].Name;
            map[table] = table;
            var a = At(t, j + 1).Is("AS") ? j + 2 : j + 1;
            if (At(t, a).IsName && !NotAlias.Contains(t[a].Text)) map[t[a].Name] = table;
        }
        return map;
    }

    private ColType?[]? Hints(List<Tok> t, int start, int end, Dictionary<string, string> aliases)
    {
        var items = SplitTop(t, start, end);
        if (items.Any(x => x.Count == 0 || x[^1].Is("*"))) return null; // '*' makes positions unknown
        return items.Select(x => Infer(StripAlias(x), aliases)).ToArray();
    }

    private static List<Tok> StripAlias(List<Tok> item)
    {
        var asAt = -1;
        for (int j = 0, depth = 0; j < item.Count; j++)
        {
            depth += item[j].Is("(") ? 1 : item[j].Is(")") ? -1 : 0;
            if (depth == 0 && item[j].Is("AS")) asAt = j;
        }
        if (asAt > 0) return item.GetRange(0, asAt);
        if (item.Count >= 2 && item[^1].IsName && !item[^1].Is("END") && (item[^2].Kind is 'w' or 'q' or 'n' or 's' || item[^2].Is(")")))
            return item.GetRange(0, item.Count - 1);
        return item;
    }

    private ColType? Infer(List<Tok> e, Dictionary<string, string> aliases)
    {
        while (e.Count > 2 && e[0].Is("(") && Close(e, 0) == e.Count - 1) e = e.GetRange(1, e.Count - 2);
        if (e.Count == 0) return null;
        if (e.Count == 1)
        {
            var k = e[0];
            // A literal such as 1.50 gives decimal(38,2) here, taking the scale from the digits
            // after the point. SQL Server types it as decimal(3,2), so only the scale agrees.
            if (k.Kind == 'n') return k.Text.Contains('.') ? ColType.Decimal(38, k.Text.Length - k.Text.IndexOf('.') - 1) : ColType.Int4;
            if (k.Kind == 's') return ColType.Text;
            if (k.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) return ColType.Decimal(38, 0);
            return k.IsName ? Column(null, k.Name, aliases) : null;
        }
        if (e.Count == 3 && e[0].IsName && e[1].Is(".") && e[2].IsName) return Column(e[0].Name, e[2].Name, aliases);
        if (e[0].Kind == 'w' && e[1].Is("(") && Close(e, 1) == e.Count - 1)
        {
            var args = SplitTop(e, 2, e.Count - 1);
            var firstArg = args.Count > 0 ? args[0].Where(x => !x.Is("DISTINCT")).ToList() : [];
            switch (e[0].Text.ToUpperInvariant())
            {
                case "CAST":
                    var asAt = e.FindLastIndex(x => x.Is("AS"));
                    return asAt < 0 ? null : ColType.Parse(string.Concat(e.GetRange(asAt + 1, e.Count - asAt - 2).Select(x => x.Text)));
                case "COUNT": return ColType.Int4;
                case "COUNT_BIG": return ColType.Int8;
                case "AVG": return Infer(firstArg, aliases) is { Kind: ColKind.Decimal } avg ? ColType.Decimal(38, Math.Max((int)avg.Scale, 6)) : Infer(firstArg, aliases);
                // SUM is given its argument's own type here. SQL Server widens it, giving
                // decimal(38,s) for a decimal(p,s) argument and int for tinyint or smallint.
                case "SUM" or "MIN" or "MAX" or "ROUND" or "ABS" or "ISNULL" or "FLOOR" or "CEILING": return Infer(firstArg, aliases);
                case "COALESCE":
                    foreach (var arg in args)
                        if (Infer(arg, aliases) is { } type) return type.Kind == ColKind.Bit ? ColType.Int4 : type;
                    return null;
                case "SCOPE_IDENTITY" or "IDENT_CURRENT": return ColType.Decimal(38, 0);
                case "GETDATE" or "SYSDATETIME" or "DATEADD": return ColType.DateTime;
                case "LEN" or "DATEDIFF" or "CHARINDEX": return ColType.Int4;
                case "UPPER" or "LOWER" or "LTRIM" or "RTRIM" or "SUBSTRING" or "REPLACE" or "LEFT" or "RIGHT" or "CONCAT": return ColType.Text;
                default: return null;
            }
        }
        var parts = new List<List<Tok>>();
        if (e[0].Is("CASE") && e[^1].Is("END"))
        {
            for (int j = 1, depth = 0, from = -1; j < e.Count; j++)
            {
                var top = depth == 0;
                depth += e[j].Is("(") || e[j].Is("CASE") ? 1 : e[j].Is(")") || e[j].Is("END") ? -1 : 0;
                if (!top || !(e[j].Is("WHEN") || e[j].Is("THEN") || e[j].Is("ELSE") || e[j].Is("END"))) continue;
                if (from >= 0) parts.Add(e.GetRange(from, j - from));
                from = e[j].Is("THEN") || e[j].Is("ELSE") ? j + 1 : -1;
            }
        }
        else
        {
            var from = 0;
            for (int j = 0, depth = 0; j <= e.Count; j++)
            {
                if (j < e.Count) depth += e[j].Is("(") ? 1 : e[j].Is(")") ? -1 : 0;
                if (j < e.Count && !(depth == 0 && e[j].Kind == 'o' && e[j].Text is "+" or "-" or "*" or "/" or "%")) continue;
                if (j > from) parts.Add(e.GetRange(from, j - from));
                from = j + 1;
            }
            if (parts.Count < 2) return null;
        }
        var types = parts.Select(p => Infer(p, aliases)).Where(x => x != null).Select(x => x!.Value).ToList();
        if (types.Any(x => x.Kind == ColKind.Decimal)) return ColType.Decimal(38, types.Max(x => x.Kind == ColKind.Decimal ? x.Scale : 0));
        if (types.Any(x => x.Kind == ColKind.Float)) return new ColType(ColKind.Float, 8);
        return types.Count > 0 && types.All(x => x == types[0]) ? types[0] : null;
    }

    private ColType? Column(string? qualifier, string column, Dictionary<string, string> aliases)
    {
        IEnumerable<string> tables = qualifier is null ? aliases.Values.Distinct() : [aliases.GetValueOrDefault(qualifier) ?? qualifier];
        foreach (var table in tables)
            if (schema.TryGetValue(table, out var columns) && columns.TryGetValue(column, out var declared)) return ColType.Parse(declared);
        return null;
    }

    // ---- tokens ---------------------------------------------------------------------------------------------

    private static int Close(List<Tok> t, int open)
    {
        for (int i = open, depth = 0; i < t.Count; i++)
        {
            if (t[i].Is("(")) depth++;
            else if (t[i].Is(")") && --depth == 0) return i;
        }
        throw new StandInException("Incorrect syntax: a '(' has no matching ')'.");
    }

    private static int FindTop(List<Tok> t, int from, params string[] words)
    {
        for (int i = from, depth = 0; i < t.Count; i++)
        {
            if (depth == 0 && words.Any(t[i].Is)) return i;
            depth += t[i].Is("(") ? 1 : t[i].Is(")") ? -1 : 0;
            if (depth < 0) return -1;
        }
        return -1;
    }

    private static List<List<Tok>> SplitTop(List<Tok> t, int start, int end)
    {
        var parts = new List<List<Tok>> { new() };
        for (int i = start, depth = 0; i < end; i++)
        {
            depth += t[i].Is("(") ? 1 : t[i].Is(")") ? -1 : 0;
            if (depth == 0 && t[i].Is(",")) parts.Add([]);
            else parts[^1].Add(t[i]);
        }
        return parts;
    }

    private static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        var i = 0;
        char At(int j) => j < s.Length ? s[j] : '\0';
        while (i < s.Length)
        {
            var c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(i + 1) == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && At(i + 1) == '*') { var e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; continue; }
            if (c == '\'' || c is 'N' or 'n' && At(i + 1) == '\'')
            {
                var start = c == '\'' ? i : i + 1;
                var j = start + 1;
                for (; ; j++)
                {
                    if (j >= s.Length) throw new StandInException("Unclosed quotation mark after the character string.");
                    if (s[j] != '\'') continue;
                    if (At(j + 1) != '\'') break;
                    j++;
                }
                list.Add(new Tok('s', s[start..(j + 1)]));
                i = j + 1;
                continue;
            }
            if (c is '[' or '"')
            {
                var closing = c == '[' ? ']' : '"';
                var name = new System.Text.StringBuilder();
                var j = i + 1;
                for (; j < s.Length; j++)
                {
                    if (s[j] == closing) { if (At(j + 1) != closing) break; j++; }
                    name.Append(s[j]);
                }
                list.Add(new Tok('q', "\"" + name.Replace("\"", "\"\"") + "\""));
                i = j + 1;
                continue;
            }
            if (char.IsDigit(c) || c == '.' && char.IsDigit(At(i + 1)))
            {
                var j = i;
                while (j < s.Length && (char.IsDigit(s[j]) || s[j] is '.' or 'e' or 'E' || s[j] is '+' or '-' && s[j - 1] is 'e' or 'E')) j++;
                list.Add(new Tok('n', s[i..j]));
                i = j;
                continue;
            }
            if (char.IsLetter(c) || c is '_' or '@' or '#')
            {
                var j = i + 1;
                while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] is '_' or '@' or '#' or '$')) j++;
                var word = s[i..j];
                list.Add(c == '@' && At(i + 1) != '@' ? new Tok('p', word.ToLowerInvariant()) : new Tok('w', word));
                i = j;
                continue;
            }
            var two = i + 1 < s.Length ? s.Substring(i, 2) : "";
            if (two is "<>" or "!=" or ">=" or "<=" or "||" or "!<" or "!>") { list.Add(new Tok('o', two)); i += 2; continue; }
            list.Add(new Tok('o', c.ToString()));
            i++;
        }
        return list;
    }
}
