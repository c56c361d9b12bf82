// Stand-in for SQL Server Compact's SqlCeConnection, which can't be had on this machine.
// It opens an existing SQLite file through Microsoft.Data.Sqlite and hands back each value typed as
// SQL Server Compact would, by the column's declared type. T-SQL is passed on as it is.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : SqliteConnection
    {
        /// <summary>
        /// Takes the Data Source of a SQL Server Compact connection string; other keys are ignored.
        /// The file must exist: opening a missing one throws.
        /// </summary>
        public SqlCeConnection(string connectionString)
            : base(new SqliteConnectionStringBuilder
            {
                DataSource = Regex.Match(connectionString, "Data Source\\s*=\\s*\"?([^\";]*)\"?", RegexOptions.IgnoreCase).Groups[1].Value,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
            }.ToString())
        {
        }

        public override SqliteCommand CreateCommand() => new SqlCeCommand { Connection = this };
    }

    public class SqlCeCommand : SqliteCommand
    {
        /// <summary>
        /// Only calls made through the DbCommand base, such as ExecuteReader on a DbCommand
        /// variable, reach this wrapper. ExecuteReader called on a SqlCeCommand variable is
        /// SqliteCommand's own and gives a plain SqliteDataReader. The real
        /// SqlCeCommand.ExecuteReader returns a SqlCeDataReader.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) =>
            new SqlCeDataReader(ExecuteReader(behavior));
    }

    /// <summary>Reads rows with SQL Server Compact's types: INT, BIGINT, BIT, UNIQUEIDENTIFIER, text and binary.</summary>
    public class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader _reader;

        public SqlCeDataReader(SqliteDataReader reader) => _reader = reader;

        public override object GetValue(int ordinal)
        {
            var value = _reader.GetValue(ordinal);
            if (value is DBNull)
            {
                return value;
            }

            // A column of an expression has no declared type: SQLite names its storage class (INTEGER, TEXT…).
            var type = _reader.GetDataTypeName(ordinal).ToUpperInvariant();
            if (type == "INT") return Convert.ToInt32(value);
            if (type == "BIGINT") return Convert.ToInt64(value);
            if (type == "BIT") return Convert.ToInt64(value) != 0;
            if (type.StartsWith("UNIQUEIDENTIFIER")) return value is byte[] bytes ? new Guid(bytes) : Guid.Parse((string)value);
            if (type.Contains("CHAR") || type.Contains("TEXT")) return Convert.ToString(value)!;
            if (type.Contains("BINARY") || type.StartsWith("IMAGE")) return value as byte[] ?? _reader.GetFieldValue<byte[]>(ordinal);
            return value;
        }

        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }

            return count;
        }

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => _reader.Depth;
        public override int FieldCount => _reader.FieldCount;
        public override bool HasRows => _reader.HasRows;
        public override bool IsClosed => _reader.IsClosed;
        public override int RecordsAffected => _reader.RecordsAffected;
        public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
        public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
        /// <summary>
        /// This passes SQLite's field type on. For an INT column it can therefore be Int64 rather
        /// than Int32, as SQL Server Compact would report, and it need not match the type GetValue
        /// returns.
        /// </summary>
        public override Type GetFieldType(int ordinal) => _reader.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
        public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
        public override string GetName(int ordinal) => _reader.GetName(ordinal);
        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public override string GetString(int ordinal) => (string)GetValue(ordinal);
        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
        public override bool NextResult() => _reader.NextResult();
        public override bool Read() => _reader.Read();
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _reader.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
