/*
 * Static data access for an OLE DB database whose connection string is read once, in the static
 * constructor, from an INI file beside the executable. Most methods open a short-lived connection
 * of their own. BeginTrans, CommitTrans and RollbackTrans manage a single shared connection and
 * transaction, which Update and Insert join while it is active. Failures come back as false or -1
 * instead of exceptions, except in GetDbPath, GetRows and GetDataTable, whose errors reach the
 * caller.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace FinworkService.Model
{
    public static class DataServer
    {
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Win32 call that copies the value of key in section of the INI file into retVal, at most
        /// size characters including the terminator. It copies def when the key or the file is
        /// absent.
        /// </summary>
        [DllImportAttribute("kernel32", EntryPoint = "GetPrivateProfileString", CallingConvention = CallingConvention.Winapi)]
        internal static extern int GetPrivateProfileString(
            [InAttribute()] string section, [InAttribute()] string key,
            [InAttribute()] string def, StringBuilder retVal, int size, [InAttribute()] string filePath);


        /// <summary>
        /// mConnection is the shared connection for transactions, made where the connection string
        /// is read.
        /// </summary>
        private static string mConnectionString = "";
        private static OleDbConnection mConnection = null;
        /// <summary>
        /// Set only by BeginTrans and cleared by CommitTrans or RollbackTrans. While it is set,
        /// Insert runs on the shared connection and Update enlists in the transaction.
        /// </summary>
        private static OleDbTransaction mCurrentTransaction;

        public static string ConnectionString
        {
            get
            {
                return mConnectionString;
            }
        }

        public static OleDbConnection CurrentConnection
        {
            get
            {
                return mConnection;
            }
        }

        public static OleDbTransaction CurrentTransaction
        {
            get
            {
                return mCurrentTransaction;
            }
        }

        /// <summary>
        /// Parses the stored connection string and returns its Data Source, which is the database
        /// file path; for example Data Source=C:\data\app.mdb gives C:\data\app.mdb. BackupSvc and
        /// FinworkGeneral derive their folders from it.
        /// </summary>
        public static string GetDbPath()
        {
            OleDbConnectionStringBuilder connParams = new OleDbConnectionStringBuilder(mConnectionString);
            return connParams.DataSource;
        }

        /// <summary>
        /// Runs once before the class is first used. If the INI file or key is missing, the empty
        /// default becomes the connection string and every later open fails.
        /// </summary>
        static DataServer()
        {
            //Provo a leggere la stringa di connessione dal file ini
            StringBuilder sb = new StringBuilder(255);
            // The value is cut to fit the 255-character buffer, so a longer connection string
            // arrives truncated.
            GetPrivateProfileString("DataBase", "Nome", "", sb, 255, Application.StartupPath + @"\swdataserver.ini");

            mConnectionString = sb.ToString();
            mConnection = new OleDbConnection(mConnectionString);
        }

        /// <summary>
        /// Opens the shared connection; any exception, including opening a connection that is
        /// already open, gives false.
        /// </summary>
        public static bool OpenConnection()
        {
            try
            {
                mConnection.Open();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the shared connection only when it is open, so calling it on a closed connection
        /// still returns true.
        /// </summary>
        public static bool CloseConnection()
        {
            try
            {
                if (mConnection.State == ConnectionState.Open)
                    mConnection.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the shared connection if needed and starts the one shared transaction. A second
        /// call while a transaction is active returns false, so transactions do not nest.
        /// Unspecified leaves the isolation level to the provider default.
        /// </summary>
        public static bool BeginTrans(IsolationLevel level)
        {
            try
            {
                if (mConnection.State != ConnectionState.Open)
                    mConnection.Open();
                if (mCurrentTransaction == null && mConnection.State == ConnectionState.Open)
                {
                    if (level == IsolationLevel.Unspecified)
                        mCurrentTransaction = mConnection.BeginTransaction();
                    else
                        mCurrentTransaction = mConnection.BeginTransaction(level);
                }
                else return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when no transaction is active. After rolling back it closes the shared
        /// connection, so the next BeginTrans reopens it. The field is cleared last, so if Rollback
        /// throws, the transaction stays set and false is returned.
        /// </summary>
        public static bool RollbackTrans()
        {
            try
            {
                if (mCurrentTransaction == null)
                    return false;

                mCurrentTransaction.Rollback();
                mConnection.Close();
                mCurrentTransaction.Dispose();
                mCurrentTransaction = null;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same sequence as RollbackTrans but with Commit: the shared connection is closed and the
        /// field cleared, after which BeginTrans can start a new transaction.
        /// </summary>
        public static bool CommitTrans()
        {
            try
            {
                if (mCurrentTransaction == null)
                    return false;

                mCurrentTransaction.Commit();
                mConnection.Close();
                mCurrentTransaction.Dispose();
                mCurrentTransaction = null;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lazy iterator: the connection opens only when enumeration starts and closes when
        /// enumeration finishes or the enumerator is disposed, and exceptions surface during
        /// enumeration. Every yielded item is the same reader advanced by one row, so read its
        /// values before moving on and do not keep the records.
        /// </summary>
        public static IEnumerable<IDataRecord> GetRows(string SQL)
        {
            using (OleDbConnection conn = new OleDbConnection(mConnectionString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(SQL, conn))
                {
                    using (OleDbDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            yield return dr;
                        }
                        dr.Close();
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Loads the whole result into a DataTable that stays usable after the connection closes.
        /// Errors propagate to the caller; LocalDBSvc catches them.
        /// </summary>
        public static DataTable GetDataTable(string SQL)
        {
            
            using (var conn = new OleDbConnection(mConnectionString))
                using (OleDbCommand cmd = new OleDbCommand(SQL, conn))
            {
                conn.Open();
                DataTable tb = new DataTable();
                tb.Load(cmd.ExecuteReader());

                conn.Close();
                return tb;
            }
        }

        /// <summary>
        /// Copies the row whose IdColumn equals Id, sets IdColumn to newId, applies NewValues by
        /// column name, then writes the copy with Insert. For Id 5, newId 9 and NewValues {Nome:
        /// "x"}, the result is row 5's values with id 9 and Nome x. Returns false when no row
        /// matches (Rows[0] then throws), when a NewValues key names no column, or when the insert
        /// fails.
        /// </summary>
        public static bool CloneRow(string TableName, string IdColumn, int Id, int newId, Dictionary<string, object> NewValues)
        {
            try
            {
                using (OleDbConnection conn = new OleDbConnection(mConnectionString))
                {
                    DataSet ds = new DataSet();
                    OleDbDataAdapter oda = new OleDbDataAdapter("SELECT * FROM " + TableName + " WHERE " + IdColumn + "=" + Id.ToString(), conn);
                    // Fill opens and closes the connection itself, because the connection is
                    // passed in closed.
                    oda.Fill(ds);
                    // The adapter names the first result table "Table", not TableName.
                    DataTable loTable = ds.Tables[0];
                    DataRow newRow = loTable.NewRow();
                    DataRow drCurrent = loTable.Rows[0];
                    newRow.ItemArray = drCurrent.ItemArray.Clone() as object[];
                    newRow[IdColumn] = newId;
                    foreach (KeyValuePair<string, object> pair in NewValues)
                    {
                        newRow[pair.Key] = pair.Value;
                    }
                    // The copy is written by Insert, one parameter per column.
                    if (Insert(TableName, loTable.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]").ToArray(), newRow.ItemArray, false) < 0)
                        return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs one statement on its own connection, outside any shared transaction. Returns true
        /// even when no row was affected, and false only when an exception occurs.
        /// </summary>
        public static bool EseguiComando(string SQL)
        {
            try
            {
                using (OleDbConnection cn = new OleDbConnection(mConnectionString))
                {
                    using (OleDbCommand cmd = new OleDbCommand())
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = SQL;
                        cn.Open();

                        cmd.Connection = cn;
                        cmd.ExecuteNonQuery();

                        cn.Close();
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }


            return true;
        }

        public static bool Update(string Tabella, string[] Fields, object[] Values, string IndexCol, int Index)
        {
            int i = 0;
            try
            {
                using (OleDbCommand cmd = new OleDbCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "UPDATE " + Tabella + " SET";

                    for (int x = 0; x < Fields.Length; x++)
                    {
                        cmd.CommandText += " [" + Fields[x] + "] = @" + Fields[x];
                        if (x < Fields.Length - 1)
                            cmd.CommandText += ",";
                        // OLE DB binds parameters by position, so adding them in placeholder order
                        // is what puts each value in its column.
                        cmd.Parameters.AddWithValue("@" + Fields[x], Values[x]);
                    }
                    cmd.CommandText += " WHERE " + IndexCol + " = " + Index.ToString();


                    // With the shared connection open, the command runs on it, inside the current
                    // transaction if there is one. Otherwise it uses a private connection that is
                    // closed afterwards.
                    if (mConnection != null && mConnection.State == ConnectionState.Open)
                    {
                        cmd.Connection = mConnection;
                        if (mCurrentTransaction != null)
                            cmd.Transaction = mCurrentTransaction;
                        i = cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        using (OleDbConnection cn = new OleDbConnection(mConnectionString))
                        {
                            cmd.Connection = cn;
                            cn.Open();
                            i = cmd.ExecuteNonQuery();
                            cn.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            if (i > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Like the integer overload, but the key travels as the last parameter, matching its place
        /// at the end of the text. A null Index is sent as an empty string.
        /// </summary>
        public static bool Update(string Tabella, string[] Fields, object[] Values, string IndexCol, string Index)
        {
            int i = 0;
            try
            {
                using (OleDbCommand cmd = new OleDbCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "UPDATE " + Tabella + " SET";

                    for (int x = 0; x < Fields.Length; x++)
                    {
                        cmd.CommandText += " [" + Fields[x] + "] = @" + Fields[x];
                        if (x < Fields.Length - 1)
                            cmd.CommandText += ",";
                        cmd.Parameters.AddWithValue("@" + Fields[x], Values[x]);
                    }
                    cmd.CommandText += " WHERE " + IndexCol + " = @IndexValue";
                    cmd.Parameters.AddWithValue("@IndexValue", Index ?? "");

                    if (mConnection != null && mConnection.State == ConnectionState.Open)
                    {
                        cmd.Connection = mConnection;
                        if (mCurrentTransaction != null)
                            cmd.Transaction = mCurrentTransaction;
                        i = cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        using (OleDbConnection cn = new OleDbConnection(mConnectionString))
                        {
                            cmd.Connection = cn;
                            cn.Open();
                            i = cmd.ExecuteNonQuery();
                            cn.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            if (i > 0)
                return true;
            else
                return false;
        }

        public static int Insert(string Tabella, string[] Fields, object[] Values, bool bAutoIncrement)
        {
            int retVal = -1;
            try
            {
                using (OleDbConnection cn = new OleDbConnection(mConnectionString))
                {
                    using (OleDbCommand cmd = new OleDbCommand())
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = "INSERT INTO " + Tabella + "(";
                        for (int x = 0; x < Fields.Length; x++)
                        {
                            cmd.CommandText += Fields[x];
                            if (x < Fields.Length - 1)
                                cmd.CommandText += ",";
                        }
                        cmd.CommandText += ") VALUES (";
                        for (int x = 0; x < Fields.Length; x++)
                        {
                            string curField = Fields[x];
                            // A bracketed name like [Nome] stays bracketed in the column list but
                            // becomes @Nome by dropping its first and last character. An empty
                            // name throws and yields -1.
                            if (curField.First() == '[')
                                curField = curField.Substring(1, curField.Length - 2);
                            cmd.CommandText += "@" + curField;
                            if (x < Fields.Length - 1)
                                cmd.CommandText += ",";
                            cmd.Parameters.AddWithValue("@" + curField, Values[x]);
                        }
                        cmd.CommandText += ");";
                        cn.Open();
                        if (cn.State == ConnectionState.Open)
                        {
                            // An open transaction belongs to the shared connection, so the insert
                            // runs there while it lasts.
                            cmd.Connection = mCurrentTransaction != null ? mConnection : cn;
                            if (mCurrentTransaction != null)
                                cmd.Transaction = mCurrentTransaction;
                            cmd.ExecuteNonQuery();
                            // SELECT @@IDENTITY reuses the command, so it runs on the same
                            // connection as the insert and reads that insert's identity. The
                            // result is unboxed as int, so any other type ends in the catch.
                            if (bAutoIncrement)
                            {
                                cmd.CommandText = "SELECT @@IDENTITY";
                                retVal = (int)cmd.ExecuteScalar();
                            }
                            else
                                retVal = 0;
                        }
                        cn.Close();
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }
            return retVal;
        }

        /// <summary>
        /// Goes through EseguiComando, so it always uses a private connection and returns true even
        /// when no row matched.
        /// </summary>
        public static bool Delete(string Tabella, string IndexCol, int index)
        {
            return EseguiComando("DELETE FROM " + Tabella + " WHERE " + IndexCol + " = " + index.ToString());
        }

        /// <summary>
        /// Parameterized variant that sends a null index as an empty string; it also returns true
        /// when nothing was deleted.
        /// </summary>
        public static bool Delete(string Tabella, string IndexCol, string index)
        {
            try
            {
                using (OleDbConnection cn = new OleDbConnection(mConnectionString))
                using (OleDbCommand cmd = new OleDbCommand("DELETE FROM " + Tabella + " WHERE " + IndexCol + " = @IndexValue", cn))
                {
                    cmd.Parameters.AddWithValue("@IndexValue", index ?? "");
                    cn.Open();
                    cmd.ExecuteNonQuery();
                    cn.Close();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
