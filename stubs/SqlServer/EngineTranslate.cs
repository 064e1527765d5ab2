// Stands in for SQL Server: turns T-SQL statements (ScriptDom fragments) into SQLite SQL. The text is kept
// token by token; only the fragments where the two dialects differ are written anew (see Special).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>A T-SQL type: what a column, variable or expression holds.</summary>
    sealed class TType
    {
        /// <summary>
        /// Maps T-SQL types onto a few kinds and writes anew only the fragments where T-SQL and
        /// SQLite differ. It falls short of SQL Server in places: several types share one kind,
        /// some type rules are looser, and TOP, schema names, IDENTITY and some constraints carry
        /// over only in part.
        /// </summary>
        public SqlKind Kind;
        public byte P, S;
        public int Len;
        public static readonly TType Int = new() { Kind = SqlKind.Int }, BigInt = new() { Kind = SqlKind.BigInt },
            Float = new() { Kind = SqlKind.Float }, Date = new() { Kind = SqlKind.DateTime }, Text = new() { Kind = SqlKind.NVarChar };
        public bool Numeric => Kind is SqlKind.Int or SqlKind.BigInt or SqlKind.Bit or SqlKind.Decimal or SqlKind.Float;
        public static TType Dec(int p, int s) => new() { Kind = SqlKind.Decimal, P = (byte)Math.Min(38, p), S = (byte)Math.Min(38, s) };

        public static TType Make(string name, string a, string b)
        {
            int.TryParse(a, out var x);
            int.TryParse(b, out var y);
            switch (name.ToLowerInvariant())
            {
                // smallint and tinyint become int here, so their narrower ranges are not kept,
                // unlike SQL Server, which rejects out-of-range values for them.
                case "int": case "integer": case "smallint": case "tinyint": return Int;
                case "bigint": return BigInt;
                case "bit": return new TType { Kind = SqlKind.Bit };
                case "decimal": case "numeric": return Dec(a == null ? 18 : x, y);
                // smallmoney is typed decimal(19,4) here, like money, though SQL Server gives it a
                // much smaller range.
                case "money": case "smallmoney": return Dec(19, 4);
                // real gets the same double kind as float here, while SQL Server stores real with
                // single precision.
                case "float": case "real": case "double": return Float;
                // date, smalldatetime and datetime2 are not told apart from datetime here, unlike
                // SQL Server, where date holds no time and datetime2 has finer precision.
                case "datetime": case "date": case "smalldatetime": case "datetime2": return Date;
                // Every other type name, uniqueidentifier or varbinary for instance, is treated as
                // text here.
                default: return new TType { Kind = SqlKind.NVarChar, Len = x };
            }
        }

        public static TType From(DataTypeReference dt)
        {
            if (dt is SqlDataTypeReference s)
                return Make(s.SqlDataTypeOption.ToString(), s.Parameters.ElementAtOrDefault(0)?.Value, s.Parameters.ElementAtOrDefault(1)?.Value);
            return Make(dt.Name.BaseIdentifier.Value, null, null);
        }

        /// <summary>The type from a SQLite declared type, which is the T-SQL type as the table was created.</summary>
        public static TType FromDecl(string decl)
        {
            if (string.IsNullOrEmpty(decl)) return null;
            var parts = decl.Split('(', ',', ')');
            return Make(parts[0].Trim().Split(' ')[0], parts.ElementAtOrDefault(1)?.Trim(), parts.ElementAtOrDefault(2)?.Trim());
        }

        /// <summary>The type of a parameter's value as the listener gives it.</summary>
        public static TType Of(object v) => v switch
        {
            int or short or byte => Int, long => BigInt, bool => new TType { Kind = SqlKind.Bit }, float or double => Float,
            decimal m => Dec(38, m.Scale), DateTime => Date, null or DBNull => null, _ => Text
        };

        public static TType FromValues(IEnumerable<object> values)
        {
            TType t = null;
            foreach (var v in values)
            {
                var k = v switch { null => null, long l when l is >= int.MinValue and <= int.MaxValue => Int, long => BigInt, double => Float, _ => Text };
                if (k == null || t == Text) continue;
                t = t == null || k == Text || k == Float || (k == BigInt && t == Int) ? k : t;
            }
            return t ?? Text;
        }
    }

    sealed class Prepared
    {
        public string Sql;
        public List<string> Vars;
        public Dictionary<string, TType> Aliases = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Targets;  // SELECT @v = ...
        public string[] Decls;
    }

    sealed class Renderer : TSqlFragmentVisitor
    {
        readonly Database db;
        readonly Frame frame;
        readonly TSqlFragment root;
        readonly IList<TSqlParserToken> toks;
        readonly Dictionary<int, List<TSqlFragment>> starts = new();
        readonly Dictionary<TSqlFragment, int> order = new(ReferenceEqualityComparer.Instance);
        readonly HashSet<TSqlFragment> noName = new(ReferenceEqualityComparer.Instance), dateTexts = new(ReferenceEqualityComparer.Instance);
        readonly SortedSet<string> vars = new(StringComparer.OrdinalIgnoreCase);
        readonly Prepared prep = new();

        public Renderer(Database db, TSqlFragment root, Frame frame)
        {
            this.db = db; this.root = root; this.frame = frame;
            toks = root.ScriptTokenStream;
            if (root is SelectStatement sel)
            {
                var q = sel.QueryExpression;
                while (q is BinaryQueryExpression bq) q = bq.FirstQueryExpression;
                while (q is QueryParenthesisExpression qp) q = qp.QueryExpression;
                if (q is QuerySpecification qs)
                {
                    foreach (var e in qs.SelectElements.OfType<SelectScalarExpression>())
                        if (e.ColumnName == null && e.Expression is not ColumnReferenceExpression) noName.Add(e);
                    if (qs.SelectElements.Any(e => e is SelectSetVariable))
                        prep.Targets = qs.SelectElements.Cast<SelectSetVariable>().Select(v => v.Variable.Name).ToList();
                }
            }
            root.Accept(this);
        }

        public override void Visit(TSqlFragment f)
        {
            order[f] = order.Count;
            // a text compared with a datetime is read as a date, as SQL Server converts it
            if (f is BooleanComparisonExpression c) { DateText(c.FirstExpression, c.SecondExpression); DateText(c.SecondExpression, c.FirstExpression); }
            if (f is BooleanTernaryExpression bt) { DateText(bt.FirstExpression, bt.SecondExpression); DateText(bt.FirstExpression, bt.ThirdExpression); }
            if (f.FirstTokenIndex >= 0 && Special(f))
            {
                if (!starts.TryGetValue(f.FirstTokenIndex, out var l)) starts[f.FirstTokenIndex] = l = new List<TSqlFragment>();
                l.Add(f);
            }
            // result columns that SQLite gives no declared type (expressions, unions) are typed by their name
            var name = f is SelectScalarExpression se ? se.ColumnName?.Value
                ?? (se.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers[^1].Value : null;
            if (name != null && !prep.Aliases.ContainsKey(name) && TypeOf(((SelectScalarExpression)f).Expression) is TType t)
                prep.Aliases[name] = t;
        }

        void DateText(ScalarExpression date, ScalarExpression text)
        {
            if (text is StringLiteral && TypeOf(date)?.Kind == SqlKind.DateTime) dateTexts.Add(text);
        }

        bool Special(TSqlFragment f) => f switch
        {
            StringLiteral => dateTexts.Contains(f),
            FunctionCall or ConvertCall or CastCall or SelectSetVariable => true,
            QuerySpecification q => q.TopRowFilter != null,
            BinaryExpression b => b.BinaryExpressionType == BinaryExpressionType.Add,
            AssignmentSetClause a => a.AssignmentKind != AssignmentKind.Equals,
            SchemaObjectName s => s.SchemaIdentifier != null || s.DatabaseIdentifier != null,
            SelectScalarExpression e => noName.Contains(e),
            _ => false
        };

        public Prepared Prepare(int mode)
        {
            string body = Emit(root);
            prep.Sql = mode switch
            {
                1 => "SELECT " + body,
                2 => "SELECT CASE WHEN " + body + " THEN 1 ELSE 0 END",
                3 => CompoundSet((SetVariableStatement)root),
                _ => body
            };
            prep.Vars = vars.ToList();
            return prep;
        }

        string CompoundSet(SetVariableStatement s)
        {
            string v = s.Variable.Name.ToLowerInvariant(), e = "(" + Emit(s.Expression) + ")";
            vars.Add(v);
            return "SELECT " + Op(s.AssignmentKind, v, e, frame.Vars.TryGetValue(v, out var x) ? x.Type : null, TypeOf(s.Expression));
        }

        static string Op(AssignmentKind k, string a, string b, TType ta, TType tb) => k switch
        {
            AssignmentKind.AddEquals => Add(a, b, ta, tb),
            AssignmentKind.SubtractEquals => a + " - " + b,
            AssignmentKind.MultiplyEquals => a + " * " + b,
            AssignmentKind.DivideEquals => a + " / " + b,
            _ => b
        };

        static string Add(string a, string b, TType ta, TType tb) =>
            ta != null && tb != null && ta.Numeric && tb.Numeric ? a + " + " + b
            : ta?.Kind == SqlKind.NVarChar && tb?.Kind == SqlKind.NVarChar ? "((" + a + ") || (" + b + "))"
            : "tsql_add(" + a + ", " + b + ")";

        // ---- rendering ----

        string Emit(TSqlFragment f) => Special(f) && order.ContainsKey(f) ? Rewrite(f) : Range(f.FirstTokenIndex, f.LastTokenIndex, order.GetValueOrDefault(f, -1));

        /// <summary>The tokens a..b, with the special fragments inside (deeper than depth) written anew.</summary>
        string Range(int a, int b, int depth)
        {
            var sb = new StringBuilder();
            for (int i = a; i <= b;)
            {
                TSqlFragment c = null;
                if (starts.TryGetValue(i, out var l))
                    c = l.Where(x => order[x] > depth && x.LastTokenIndex <= b).OrderBy(x => order[x]).FirstOrDefault();
                if (c != null) { sb.Append(Rewrite(c)); i = c.LastTokenIndex + 1; }
                else sb.Append(Token(toks[i++]));
            }
            return sb.ToString();
        }

        string Token(TSqlParserToken t)
        {
            switch (t.TokenType)
            {
                case TSqlTokenType.QuotedIdentifier:
                    return t.Text[0] == '[' ? "\"" + t.Text.Substring(1, t.Text.Length - 2).Replace("]]", "]").Replace("\"", "\"\"") + "\"" : t.Text;
                case TSqlTokenType.UnicodeStringLiteral: return t.Text.Substring(1);
                case TSqlTokenType.Variable:
                    var v = t.Text.ToLowerInvariant();
                    vars.Add(v);
                    return v;
                case TSqlTokenType.SingleLineComment: return "\n";
                case TSqlTokenType.MultilineComment: return " ";
                case TSqlTokenType.EndOfFile: return "";
                default: return t.Text;
            }
        }

        string Text(TSqlFragment f) => string.Concat(toks.Skip(f.FirstTokenIndex).Take(f.LastTokenIndex - f.FirstTokenIndex + 1).Select(t => t.Text));

        string Args(IEnumerable<ScalarExpression> ps) => string.Join(", ", ps.Select(Emit));

        string Rewrite(TSqlFragment f)
        {
            int d = order[f];
            switch (f)
            {
                case FunctionCall fc:
                    {
                        string name = fc.FunctionName.Value, low = name.ToLowerInvariant();
                        var ps = fc.Parameters.ToList();
                        string args = low is "datediff" or "dateadd" && ps.Count > 0
                            ? "'" + Text(ps[0]).ToLowerInvariant() + "'" + string.Concat(ps.Skip(1).Select(p => ", " + Emit(p)))
                            : ps.Count == 1 && ps[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? "*" : Args(ps);
                        name = low switch { "isnull" => "ifnull", "substring" => "substr", _ => name };
                        return name + "(" + (fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + args + ")"
                            + (fc.OverClause != null ? " " + Emit(fc.OverClause) : "");
                    }
                case ConvertCall cc: return Convert(cc.DataType, cc.Parameter, cc.Style);
                case CastCall ca: return Convert(ca.DataType, ca.Parameter, null);
                case SelectSetVariable sv: return Emit(sv.Expression);
                case StringLiteral: return "tsql_date(" + Range(f.FirstTokenIndex, f.LastTokenIndex, d) + ")";
                case QuerySpecification q:
                    var top = q.TopRowFilter;
                    // Only the TOP expression is kept, as LIMIT; PERCENT and WITH TIES are
                    // dropped, unlike SQL Server, which honors them.
                    return Range(q.FirstTokenIndex, top.FirstTokenIndex - 1, d) + " " + Range(top.LastTokenIndex + 1, q.LastTokenIndex, d)
                        + " LIMIT " + Emit(top.Expression);
                case BinaryExpression b:
                    return Add(Emit(b.FirstExpression), Emit(b.SecondExpression), TypeOf(b.FirstExpression), TypeOf(b.SecondExpression));
                case AssignmentSetClause a:
                    var col = Emit(a.Column);
                    return col + " = " + Op(a.AssignmentKind, col, "(" + Emit(a.NewValue) + ")", TypeOf(a.Column), TypeOf(a.NewValue));
                // Schema and database parts are dropped, so dbo.T and another schema's T name the
                // same table here, unlike SQL Server.
                case SchemaObjectName s: return Emit(s.BaseIdentifier);
                case SelectScalarExpression e: return Emit(e.Expression) + " AS \"\"";
                default: throw new InvalidOperationException();
            }
        }

        string Convert(DataTypeReference dt, ScalarExpression value, ScalarExpression style)
        {
            var t = TType.From(dt);
            var src = TypeOf(value);
            return "tsql_convert(" + (int)t.Kind + ", " + t.P + ", " + t.S + ", " + t.Len + ", " + Emit(value) + ", "
                + (style == null ? "NULL" : Emit(style)) + ", " + (src == null ? -1 : (int)src.Kind) + ", " + (src?.S ?? 0) + ")";
        }

        // ---- types of expressions ----

        internal TType TypeOf(ScalarExpression e)
        {
            switch (e)
            {
                case null: return null;
                case ColumnReferenceExpression c when c.MultiPartIdentifier != null:
                    var ids = c.MultiPartIdentifier.Identifiers;
                    string col = ids[^1].Value, tab = ids.Count > 1 ? ids[^2].Value : null;
                    if (tab != null && db.Tables.TryGetValue(tab, out var cols) && cols.TryGetValue(col, out var ct)) return ct;
                    foreach (var t in db.Tables.Values) if (t.TryGetValue(col, out ct)) return ct;
                    return null;
                case VariableReference v: return frame != null && frame.Vars.TryGetValue(v.Name, out var var) ? var.Type : null;
                case IntegerLiteral: return TType.Int;
                case NumericLiteral n:
                    var dot = n.Value.IndexOf('.');
                    return TType.Dec(Math.Max(n.Value.Length - 1, 1), dot < 0 ? 0 : n.Value.Length - dot - 1);
                case StringLiteral: return TType.Text;
                case ConvertCall cc: return TType.From(cc.DataType);
                case CastCall ca: return TType.From(ca.DataType);
                case ParenthesisExpression p: return TypeOf(p.Expression);
                case UnaryExpression u: return TypeOf(u.Expression);
                case ScalarSubquery sq:
                    var q = sq.QueryExpression;
                    while (q is QueryParenthesisExpression qp) q = qp.QueryExpression;
                    return q is QuerySpecification qs && qs.SelectElements.FirstOrDefault() is SelectScalarExpression se ? TypeOf(se.Expression) : null;
                case SearchedCaseExpression sc: return sc.WhenClauses.Select(w => TypeOf(w.ThenExpression)).FirstOrDefault(t => t != null) ?? TypeOf(sc.ElseExpression);
                case BinaryExpression b:
                    TType x = TypeOf(b.FirstExpression), y = TypeOf(b.SecondExpression);
                    if (x == null || y == null) return null;
                    if (!x.Numeric || !y.Numeric) return x.Kind == SqlKind.NVarChar && y.Kind == SqlKind.NVarChar ? TType.Text : null;
                    if (x.Kind == SqlKind.Float || y.Kind == SqlKind.Float) return TType.Float;
                    // Decimal results always get precision 38 here, and a quotient's scale is
                    // max(6, s1). SQL Server derives both from the operands' precisions as well;
                    // for division its scale is max(6, s1 + p2 + 1).
                    if (x.Kind == SqlKind.Decimal || y.Kind == SqlKind.Decimal)
                        return b.BinaryExpressionType switch
                        {
                            BinaryExpressionType.Multiply => TType.Dec(38, x.S + y.S),
                            BinaryExpressionType.Divide => TType.Dec(38, Math.Max(6, (int)x.S)),
                            _ => TType.Dec(38, Math.Max(x.S, y.S))
                        };
                    return x.Kind == SqlKind.BigInt || y.Kind == SqlKind.BigInt ? TType.BigInt : TType.Int;
                case FunctionCall fc:
                    var name = fc.FunctionName.Value.ToLowerInvariant();
                    if (db.Routines.TryGetValue(name, out var r) && r.IsFunction) return r.Returns;
                    var a0 = fc.Parameters.FirstOrDefault();
                    switch (name)
                    {
                        case "isnull": return TypeOf(a0) ?? TypeOf(fc.Parameters.ElementAtOrDefault(1));
                        case "sum":
                            var st = TypeOf(a0);
                            // SUM of a bit value is typed int here, while SQL Server refuses SUM
                            // on bit.
                            return st?.Kind == SqlKind.Decimal ? TType.Dec(38, st.S) : st?.Kind == SqlKind.Bit ? TType.Int : st;
                        case "max": case "min": case "round": return TypeOf(a0);
                        case "count": case "datediff": case "len": case "charindex": case "unicode": return TType.Int;
                        case "row_number": return TType.BigInt;
                        case "getdate": case "dateadd": return TType.Date;
                        case "upper": case "substring": return TType.Text;
                    }
                    return null;
                default: return null;
            }
        }

        // ---- CREATE TABLE ----

        public void CreateTable(CreateTableStatement ct)
        {
            string table = ct.SchemaObjectName.BaseIdentifier.Value;
            var defs = ct.Definition;
            bool hasIdentity = defs.ColumnDefinitions.Any(c => c.IdentityOptions != null);
            var cols = new Dictionary<string, TType>(StringComparer.OrdinalIgnoreCase);
            var lines = new List<string>();
            foreach (var c in defs.ColumnDefinitions)
            {
                string name = c.ColumnIdentifier.Value;
                var t = TType.From(c.DataType);
                cols[name] = t;
                var sb = new StringBuilder(Q(name) + " ");
                // The IDENTITY seed and increment are not read, so numbering follows SQLite's
                // AUTOINCREMENT rather than SQL Server's IDENTITY(seed, increment).
                if (c.IdentityOptions != null) sb.Append("INTEGER PRIMARY KEY AUTOINCREMENT");
                else sb.Append(t.Kind == SqlKind.Decimal ? "decimal real(" + t.P + "," + t.S + ")"   // REAL affinity: 12.00 / 5 is 2.4
                    : Text(c.DataType).Replace("[", "").Replace("]", "").ToLowerInvariant());
                // CHECK constraints on a column are skipped here, and table-level constraints are
                // never read, while SQL Server enforces both.
                foreach (var k in c.Constraints)
                    switch (k)
                    {
                        case NullableConstraintDefinition n: if (!n.Nullable) sb.Append(" NOT NULL"); break;
                        case UniqueConstraintDefinition u when c.IdentityOptions == null:
                            sb.Append(u.IsPrimaryKey && !hasIdentity ? " PRIMARY KEY" : u.IsPrimaryKey ? " NOT NULL UNIQUE" : " UNIQUE"); break;
                        case ForeignKeyConstraintDefinition fk: sb.Append(References(fk)); break;
                    }
                if (c.DefaultConstraint != null) sb.Append(" DEFAULT (" + Emit(c.DefaultConstraint.Expression) + ")");
                if (t.Kind == SqlKind.NVarChar) sb.Append(" COLLATE " + (c.Collation?.Value ?? "Chinese_PRC_CI_AS"));
                lines.Add(sb.ToString());
            }
            db.Run("CREATE TABLE " + Q(table) + " (\n  " + string.Join(",\n  ", lines) + "\n)", frame, vars);
            db.Tables[table] = cols;
            // what is written into a number or datetime column is stored converted, as SQL Server stores it
            var typed = cols.Where(x => x.Value.Kind != SqlKind.NVarChar && defs.ColumnDefinitions.First(d => d.ColumnIdentifier.Value == x.Key).IdentityOptions == null)
                .Select(x => Q(x.Key) + " = tsql_store(" + (int)x.Value.Kind + ", " + x.Value.S + ", " + Q(x.Key) + ")").ToList();
            if (typed.Count > 0)
                foreach (var ev in new[] { "INSERT", "UPDATE" })
                    db.Run("CREATE TRIGGER " + Q("store_" + table + "_" + ev) + " AFTER " + ev + " ON " + Q(table) + " BEGIN UPDATE " + Q(table)
                        + " SET " + string.Join(", ", typed) + " WHERE rowid = NEW.rowid; END", null);
        }

        /// <summary>
        /// Only ON DELETE CASCADE is carried over; SET NULL, SET DEFAULT and every ON UPDATE action
        /// are dropped, unlike SQL Server.
        /// </summary>
        static string References(ForeignKeyConstraintDefinition fk) =>
            " REFERENCES " + Q(fk.ReferenceTableName.BaseIdentifier.Value)
            + (fk.ReferencedTableColumns.Count > 0 ? "(" + string.Join(", ", fk.ReferencedTableColumns.Select(x => Q(x.Value))) + ")" : "")
            + (fk.DeleteAction == DeleteUpdateAction.Cascade ? " ON DELETE CASCADE" : "");

        static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
