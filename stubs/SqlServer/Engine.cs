// Stands in for SQL Server: the T-SQL engine. It parses what SqlClient sends with ScriptDom and runs it
// on one SQLite database; procedural statements (DECLARE, SET, IF, WHILE, RETURN ...) are interpreted here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>A procedure or scalar function made by CREATE PROCEDURE / CREATE FUNCTION.</summary>
    sealed class Routine
    {
        public string Name;
        public bool IsFunction;
        public List<(string Name, TType Type, ScalarExpression Default)> Params = new();
        public TType Returns;
        public IList<TSqlStatement> Body;
    }

    sealed class Var { public TType Type; public object Value; }

    /// <summary>The variables, results and return value of one batch or routine call.</summary>
    sealed class Frame
    {
        public Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase);
        public List<Outcome> Out = new();
        public int? Status;
        public object Value;
    }

    enum Flow { Next, Return }

    public sealed class Database
    {
        internal readonly SqliteConnection Conn;
        /// <summary>
        /// One semaphore lets a single session at a time use the whole database, and a wait over 20
        /// seconds fails with 1222; SQL Server instead locks rows, pages and tables, and by default
        /// waits with no time limit.
        /// </summary>
        internal readonly SemaphoreSlim Lock = new(1, 1);
        internal readonly Dictionary<string, Dictionary<string, TType>> Tables = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Routine> Routines = new(StringComparer.OrdinalIgnoreCase);
        readonly System.Runtime.CompilerServices.ConditionalWeakTable<TSqlFragment, Prepared[]> cache = new();
        internal static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(20);

        public Database(string schemaPath)
        {
            // The data lives in an in-memory SQLite database and is lost when this Database goes
            // away, unlike SQL Server, which keeps it on disk.
            Conn = new SqliteConnection("Data Source=:memory:");
            Conn.Open();
            Builtins.Register(Conn);
            Run("PRAGMA foreign_keys=ON", null);
            if (schemaPath != null)
                using (var s = OpenSession()) s.ExecuteBatch(File.ReadAllText(schemaPath), new List<Parameter>());
        }

        public Session OpenSession() => new Session(this);

        internal SqliteCommand Command(string sql, Frame f, IEnumerable<string> vars)
        {
            var cmd = Conn.CreateCommand();
            cmd.CommandText = sql;
            if (vars != null)
                foreach (var v in vars)
                {
                    if (f == null || !f.Vars.TryGetValue(v, out var val))
                        throw new SqlErrorException(137, "Must declare the scalar variable \"" + v + "\".");
                    cmd.Parameters.AddWithValue(v, val.Value ?? DBNull.Value);
                }
            return cmd;
        }

        internal int Run(string sql, Frame f, IEnumerable<string> vars = null)
        {
            using var cmd = Command(sql, f, vars);
            return cmd.ExecuteNonQuery();
        }

        internal object Scalar(Prepared p, Frame f)
        {
            using var cmd = Command(p.Sql, f, p.Vars);
            var v = cmd.ExecuteScalar();
            return v is DBNull ? null : v;
        }

        /// <summary>The declared types of a query's columns (Microsoft.Data.Sqlite drops what is in parentheses).</summary>
        string[] Decltypes(string sql)
        {
            if (raw.sqlite3_prepare_v2(Conn.Handle, sql, out sqlite3_stmt st) != 0) return Array.Empty<string>();
            using (st)
                return Enumerable.Range(0, raw.sqlite3_column_count(st)).Select(i => raw.sqlite3_column_decltype(st, i).utf8_to_string()).ToArray();
        }

        internal Prepared Prepare(TSqlFragment root, int mode, Frame f)
        {
            var slots = cache.GetValue(root, _ => new Prepared[4]);
            return slots[mode] ??= new Renderer(this, root, f).Prepare(mode);
        }

        // ---- statements ----

        internal Flow Exec(IList<TSqlStatement> list, Frame f)
        {
            foreach (var s in list)
            {
                var flow = Exec(s, f);
                if (flow != Flow.Next) return flow;
            }
            return Flow.Next;
        }

        Flow Exec(TSqlStatement s, Frame f)
        {
            switch (s)
            {
                case BeginEndBlockStatement b: return Exec(b.StatementList.Statements, f);
                case DeclareVariableStatement d:
                    foreach (var e in d.Declarations)
                    {
                        var t = TType.From(e.DataType);
                        f.Vars[e.VariableName.Value] = new Var { Type = t, Value = e.Value == null ? null : Builtins.Coerce(Eval(e.Value, f), t) };
                    }
                    return Flow.Next;
                case SetVariableStatement sv:
                    Assign(f, sv.Variable.Name, sv.AssignmentKind == AssignmentKind.Equals
                        ? Eval(sv.Expression, f) : Scalar(Prepare(sv, 3, f), f));
                    return Flow.Next;
                case IfStatement i:
                    if (Test(i.Predicate, f)) return Exec(i.ThenStatement, f);
                    return i.ElseStatement == null ? Flow.Next : Exec(i.ElseStatement, f);
                case WhileStatement w:
                    while (Test(w.Predicate, f))
                    {
                        if (Exec(w.Statement, f) == Flow.Return) return Flow.Return;
                    }
                    return Flow.Next;
                case ReturnStatement r:
                    var rv = r.Expression == null ? null : Eval(r.Expression, f);
                    f.Value = rv;
                    f.Status = rv is long or double ? Convert.ToInt32(rv) : 0;
                    return Flow.Return;
                case SelectStatement sel: Select(sel, f); return Flow.Next;
                case InsertStatement or UpdateStatement or DeleteStatement:
                    var p = Prepare(s, 0, f);
                    using (var cmd = Command(p.Sql, f, p.Vars)) f.Out.Add(new CountOutcome { Count = cmd.ExecuteNonQuery() });
                    return Flow.Next;
                case CreateTableStatement ct: new Renderer(this, ct, f).CreateTable(ct); return Flow.Next;
                case CreateFunctionStatement cf:
                    Define(new Routine { Name = cf.Name.BaseIdentifier.Value, IsFunction = true, Body = cf.StatementList.Statements,
                        Returns = TType.From(((ScalarFunctionReturnType)cf.ReturnType).DataType) }, cf.Parameters);
                    return Flow.Next;
                case CreateProcedureStatement cp:
                    Define(new Routine { Name = cp.ProcedureReference.Name.BaseIdentifier.Value, Body = cp.StatementList.Statements }, cp.Parameters);
                    return Flow.Next;
                // Statements outside this switch, such as EXECUTE, PRINT, SET NOCOUNT, BREAK or
                // TRY...CATCH, fail here with error 102, while SQL Server runs them.
                default: throw new SqlErrorException(102, "The stand-in does not run " + s.GetType().Name + ".");
            }
        }

        void Select(SelectStatement sel, Frame f)
        {
            var p = Prepare(sel, 0, f);
            p.Decls ??= Decltypes(p.Sql);
            using var cmd = Command(p.Sql, f, p.Vars);
            using var r = cmd.ExecuteReader();
            if (p.Targets != null)
            {   // SELECT @a = x, @b = y ...: each row assigns, the last one stays
                while (r.Read())
                    for (int i = 0; i < p.Targets.Count; i++)
                        Assign(f, p.Targets[i], r.IsDBNull(i) ? null : r.GetValue(i));
                return;
            }
            var res = new RowsOutcome();
            var raw = new List<object[]>();
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                raw.Add(row);
            }
            for (int i = 0; i < r.FieldCount; i++)
            {
                string name = r.GetName(i);
                // A column with no declared type and no alias entry is typed from the values
                // returned, so its type can change with the data; SQL Server fixes each column's
                // type from the query alone.
                var t = TType.FromDecl(i < p.Decls.Length ? p.Decls[i] : null);
                if (t == null) p.Aliases.TryGetValue(name, out t);
                t ??= TType.FromValues(raw.Select(x => x[i]));
                res.Columns.Add(new ColumnInfo { Name = name, Kind = t.Kind, Precision = t.P, Scale = t.S });
            }
            foreach (var row in raw)
                res.Rows.Add(row.Select((v, i) => Builtins.Out(v, res.Columns[i])).ToArray());
            f.Out.Add(res);
        }

        void Assign(Frame f, string name, object value)
        {
            if (!f.Vars.TryGetValue(name, out var v))
                throw new SqlErrorException(137, "Must declare the scalar variable \"" + name + "\".");
            v.Value = Builtins.Coerce(value, v.Type);
        }

        internal object Eval(ScalarExpression e, Frame f) => Scalar(Prepare(e, 1, f), f);

        bool Test(BooleanExpression b, Frame f) => Convert.ToInt64(Scalar(Prepare(b, 2, f), f)) != 0;

        void Define(Routine r, IList<ProcedureParameter> ps)
        {
            foreach (var p in ps) r.Params.Add((p.VariableName.Value, TType.From(p.DataType), p.Value));
            Routines[r.Name] = r;
            if (r.IsFunction)
                Builtins.Function(Conn, r.Name, args => Call(r, args, null), false);
        }

        /// <summary>Runs a routine with its arguments (by position, or by name when names are given).</summary>
        internal object Call(Routine r, IList<object> args, IList<string> names, Frame f = null)
        {
            f ??= new Frame();
            for (int i = 0; i < r.Params.Count; i++)
            {
                var (name, type, def) = r.Params[i];
                int k = names == null ? (i < args.Count ? i : -1) : names.IndexOf(names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));
                object v;
                if (k >= 0) v = args[k];
                else if (def != null) v = Eval(def, f);
                else throw new SqlErrorException(201, "Procedure or function '" + r.Name + "' expects parameter '" + name + "', which was not supplied.");
                f.Vars[name] = new Var { Type = type, Value = Builtins.Coerce(v, type) };
            }
            var unknown = names?.FirstOrDefault(n => !r.Params.Any(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)));
            if (unknown != null)
                throw new SqlErrorException(8145, unknown + " is not a parameter for procedure " + r.Name + ".");
            if (names == null && args.Count > r.Params.Count)
                throw new SqlErrorException(8144, "Procedure or function " + r.Name + " has too many arguments specified.");
            Exec(r.Body, f);
            return r.IsFunction ? Builtins.Coerce(f.Value, r.Returns) : (long)(f.Status ?? 0);
        }
    }

    public sealed class Session : IDisposable
    {
        readonly Database db;
        bool holding;
        public bool InTransaction { get; private set; }

        internal Session(Database db) { this.db = db; }

        T Locked<T>(Func<T> work)
        {
            bool mine = !holding;
            if (mine) Acquire();
            Builtins.Raised = null;
            try { return work(); }
            catch (SqliteException e) { throw Errors.From(e); }
            catch (Exception e) when (e is not SqlErrorException) { throw new SqlErrorException(50000, e.Message); }
            finally { if (mine) Release(); }
        }

        void Acquire()
        {
            if (!db.Lock.Wait(Database.LockTimeout))
                throw new SqlErrorException(1222, "Lock request time out period exceeded.");
            holding = true;
        }

        void Release() { holding = false; db.Lock.Release(); }

        public List<Outcome> ExecuteBatch(string sql, IList<Parameter> parameters) => Locked(() =>
        {
            var f = new Frame();
            foreach (var p in parameters ?? new List<Parameter>())
            {
                var v = Builtins.ToSqlite(p.Value);
                f.Vars[p.Name.StartsWith("@") ? p.Name : "@" + p.Name] = new Var { Type = TType.Of(p.Value), Value = v };
            }
            foreach (var batch in Parse(sql).Batches)
                if (db.Exec(batch.Statements, f) == Flow.Return) break;
            return f.Out;
        });

        public ProcResult ExecuteProcedure(string name, IList<Parameter> parameters) => Locked(() =>
        {
            var parts = name.Split('.');
            var bare = parts[^1].Trim('[', ']');
            if (!db.Routines.TryGetValue(bare, out var r))
                throw new SqlErrorException(2812, "Could not find stored procedure '" + name + "'.");
            var ps = parameters ?? new List<Parameter>();
            var names = ps.All(p => !string.IsNullOrEmpty(p.Name)) ? ps.Select(p => p.Name.StartsWith("@") ? p.Name : "@" + p.Name).ToList() : null;
            var f = new Frame();
            var v = db.Call(r, ps.Select(p => Builtins.ToSqlite(p.Value)).ToList(), names, f);
            var res = new ProcResult { Outcomes = f.Out };
            if (r.IsFunction)
            {
                res.IsFunction = true;
                res.FunctionType = new ColumnInfo { Name = "", Kind = r.Returns.Kind, Precision = r.Returns.P, Scale = r.Returns.S };
                res.FunctionValue = Builtins.Out(v, res.FunctionType);
            }
            else res.ReturnStatus = (int)(long)v;
            return res;
        });

        static TSqlScript Parse(string sql)
        {
            var script = (TSqlScript)new TSql160Parser(false).Parse(new StringReader(sql), out var errors);
            if (errors.Count > 0)
                throw new SqlErrorException(102, "Incorrect syntax near line " + errors[0].Line + ": " + errors[0].Message);
            return script;
        }

        public void Begin()
        {
            if (InTransaction) return;
            Acquire();
            try { db.Run("BEGIN", null); }
            catch { Release(); throw; }
            InTransaction = true;
        }

        public void Commit() => End("COMMIT");
        public void Rollback() => End("ROLLBACK");

        void End(string sql)
        {
            if (!InTransaction) return;
            InTransaction = false;
            try { db.Run(sql, null); }
            catch (SqliteException e) { throw Errors.From(e); }
            finally { Release(); }
        }

        public void Reset() => Rollback();
        public void Dispose() => Rollback();
    }

    static class Errors
    {
        public static SqlErrorException From(SqliteException e)
        {
            if (Builtins.Raised != null) return Builtins.Raised;
            string m = e.Message;
            int n = e.SqliteExtendedErrorCode switch
            {
                1555 or 2067 => 2627,
                787 => 547,
                1299 => 515,
                _ => m.Contains("no such table") ? 208 : m.Contains("no such column") || m.Contains("has no column") ? 207 : m.Contains("no such function") ? 195
                   : m.Contains("syntax error") ? 102 : m.Contains("Conversion failed") ? 241 : e.SqliteErrorCode == 19 ? 547 : 50000
            };
            string Name(string after) { int i = m.IndexOf(after); return i < 0 ? "?" : m.Substring(i + after.Length).Split('\'', ' ')[0]; }
            // These messages hold less than SQL Server's: a primary key violation is reported as a
            // UNIQUE KEY one, and constraint names and duplicate key values are left out.
            string text = n switch
            {
                2627 => "Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object 'dbo." + Name("failed: ").Split('.')[0] + "'.",
                547 => "The statement conflicted with the FOREIGN KEY constraint.",
                515 => "Cannot insert the value NULL into column '" + Name("failed: ") + "'; column does not allow nulls.",
                208 => "Invalid object name '" + Name("no such table: ") + "'.",
                207 => "Invalid column name '" + (m.Contains("no such column: ") ? Name("no such column: ") : Name("no column named ")) + "'.",
                _ => m
            };
            return new SqlErrorException(n, text);
        }
    }
}
