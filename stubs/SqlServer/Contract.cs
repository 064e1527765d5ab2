// Stands in for SQL Server: the types that join the TDS listener to the T-SQL engine on SQLite.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    public enum SqlKind { Int, BigInt, Bit, Decimal, Float, DateTime, NVarChar }

    public sealed class ColumnInfo
    {
        public string Name;
        public SqlKind Kind;
        public byte Precision;
        public byte Scale;
    }

    public abstract class Outcome { }

    /// <summary>A result set. Values: null, int, long, bool, decimal, double, DateTime, string.</summary>
    public sealed class RowsOutcome : Outcome
    {
        public List<ColumnInfo> Columns = new List<ColumnInfo>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>The row count of an insert, update or delete.</summary>
    public sealed class CountOutcome : Outcome
    {
        public int Count;
    }

    public sealed class ProcResult
    {
        public List<Outcome> Outcomes = new List<Outcome>();
        public int ReturnStatus;
        public bool IsFunction;
        public object FunctionValue;
        public ColumnInfo FunctionType;
    }

    /// <summary>An error that the listener sends as an ERROR token (SqlClient raises SqlException).</summary>
    public sealed class SqlErrorException : Exception
    {
        public int Number;
        public byte Severity = 16;
        public SqlErrorException(int number, string message) : base(message) { Number = number; }
    }

    public sealed class Parameter
    {
        public string Name;   // with its @
        public object Value;  // null, int, long, short, byte, bool, decimal, double, DateTime, string, byte[]
    }
}
