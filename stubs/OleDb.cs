// Stand-in for the OLE DB provider of the database (Jet), since Mono's System.Data.OleDb is not
// implemented: the System.Data.OleDb types and members that DataServer calls, handed on to SQLite
// through Microsoft.Data.Sqlite. The connection string's Data Source is the database file, and
// "SELECT @@IDENTITY" answers the last new id as an int, as Jet does. Built only off Windows.
using Microsoft.Data.Sqlite;
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace System.Data.OleDb
{
    public class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public OleDbConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource => TryGetValue("Data Source", out var value) ? (string)value : "";
    }

    public class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public OleDbConnection(string connectionString)
        {
            // Only Data Source is used; Provider and every other key are ignored, where the real
            // OleDbConnection loads the named OLE DB provider. With SqliteOpenMode.ReadWrite the
            // file must already exist, because Microsoft.Data.Sqlite does not create it in that
            // mode.
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = new OleDbConnectionStringBuilder(connectionString).DataSource,
                Mode = SqliteOpenMode.ReadWrite
            }.ToString());
        }

        public ConnectionState State => Inner.State;
        public void Open() => Inner.Open();
        public void Close() => Inner.Close();
        public OleDbTransaction BeginTransaction() => new OleDbTransaction(Inner.BeginTransaction());
        public OleDbTransaction BeginTransaction(IsolationLevel level) => new OleDbTransaction(Inner.BeginTransaction(level));
        public void Dispose() => Inner.Dispose();
    }

    public class OleDbTransaction : IDisposable
    {
        internal readonly SqliteTransaction Inner;

        internal OleDbTransaction(SqliteTransaction inner)
        {
            Inner = inner;
        }

        public void Commit() => Inner.Commit();
        public void Rollback() => Inner.Rollback();
        public void Dispose() => Inner.Dispose();
    }

    public class OleDbCommand : IDisposable
    {
        const string Identity = "SELECT @@IDENTITY";
        readonly SqliteCommand _command = new SqliteCommand();

        public OleDbCommand()
        {
        }

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        /// <summary>
        /// CommandType is stored but never passed on, so the text always runs as SQL, while the
        /// real OleDbCommand also honours StoredProcedure and TableDirect.
        /// </summary>
        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbTransaction Transaction { get; set; }
        public SqliteParameterCollection Parameters => _command.Parameters;

        SqliteCommand Prepared()
        {
            _command.CommandText = CommandText == Identity ? "SELECT last_insert_rowid()" : CommandText;
            _command.Connection = Connection.Inner;
            _command.Transaction = Transaction?.Inner;
            return _command;
        }

        public int ExecuteNonQuery() => Prepared().ExecuteNonQuery();
        public OleDbDataReader ExecuteReader() => new OleDbDataReader(Prepared().ExecuteReader());

        public object ExecuteScalar()
        {
            var value = Prepared().ExecuteScalar();
            return CommandText == Identity ? Convert.ToInt32(value) : value;
        }

        public void Dispose() => _command.Dispose();
    }

    public class OleDbDataAdapter
    {
        readonly OleDbCommand _select;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
        {
            _select = new OleDbCommand(selectCommandText, connection);
        }

        // Like the provider's adapter, names the result table "Table" and opens a closed connection
        // only for the fill.
        public int Fill(DataSet dataSet)
        {
            var connection = _select.Connection;
            var wasClosed = connection.State != ConnectionState.Open;
            if (wasClosed)
                connection.Open();
            try
            {
                var table = new DataTable("Table");
                using (var reader = _select.ExecuteReader())
                    table.Load(reader);
                dataSet.Tables.Add(table);
                return table.Rows.Count;
            }
            finally
            {
                if (wasClosed)
                    connection.Close();
            }
        }
    }

    public class OleDbDataReader : DbDataReader
    {
        readonly SqliteDataReader _reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public override object this[int ordinal] => _reader[ordinal];
        public override object this[string name] => _reader[name];
        public override int Depth => _reader.Depth;
        public override int FieldCount => _reader.FieldCount;
        public override bool HasRows => _reader.HasRows;
        public override bool IsClosed => _reader.IsClosed;
        public override int RecordsAffected => _reader.RecordsAffected;
        public override bool GetBoolean(int ordinal) => _reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => _reader.GetEnumerator();
        public override Type GetFieldType(int ordinal) => _reader.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _reader.GetInt64(ordinal);
        public override string GetName(int ordinal) => _reader.GetName(ordinal);
        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public override DataTable GetSchemaTable() => _reader.GetSchemaTable();
        public override string GetString(int ordinal) => _reader.GetString(ordinal);
        public override object GetValue(int ordinal) => _reader.GetValue(ordinal);
        public override int GetValues(object[] values) => _reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
        public override bool NextResult() => _reader.NextResult();
        public override bool Read() => _reader.Read();
        public override void Close() => _reader.Close();
    }
}
