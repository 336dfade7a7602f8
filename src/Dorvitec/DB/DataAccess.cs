/*
 * Runs SQL Server commands described by a CommandStruct, returning nothing, a scalar or a DataSet.
 * Every execute call passes through Run, which uses the shared Connection when ManualConnection is
 * true and otherwise opens a connection of its own and disposes it afterwards. NewCommand copies
 * text, type, transaction and parameters onto a command of the given connection.
 * DataTableToSqlTmpTable copies a DataTable's columns and rows into a temp table through
 * CopyToTempTable, which other classes also call with their own connection; that connection must
 * already be open.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace Dorvitec.DB
{
    /// <summary>
    /// 数据库访问: SQL Server commands on the connection string of the application settings.
    /// </summary>
    public class DataAccess
    {
        /// <summary>
        /// 参数类型: all four are varchar parameters.
        /// </summary>
        public enum DataType { SqlVarChar, cnVarChar, PROVARCHAR, AnsiString }

        /// <summary>
        /// Parameters may stay null; NewCommand then adds none.
        /// </summary>
        public class CommandStruct
        {
            public string CommandText { get; set; }
            public CommandType CommandType { get; set; }
            public IDataParameter[] Parameters { get; set; }
        }

        /// <summary>
        /// Created lazily by the Connection getter. Close closes it but keeps the object, so the
        /// next Open reuses it.
        /// </summary>
        private IDbConnection connection;

        public string ConnectionString
        {
            get { return PrireTia.Properties.Settings.Default._816atConnectionString; }
        }

        /// <summary>
        /// While true every call runs on Connection, opened on first need and left open, so temp
        /// tables and a transaction begun on it carry from call to call. While false each call
        /// opens and closes a connection of its own.
        /// </summary>
        public bool ManualConnection { get; set; }

        public IDbConnection Connection
        {
            get { return connection ?? (connection = NewConnection()); }
            set { connection = value; }
        }

        public IDbConnection NewConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        public void Open()
        {
            // Opens the shared Connection, creating it if needed. This matters only with
            // ManualConnection, since other calls otherwise never use it.
            if (Connection.State != ConnectionState.Open) Connection.Open();
        }

        public void Close()
        {
            // Reads the field, not the property, so closing never creates a connection just to
            // close it.
            if (connection != null) connection.Close();
        }

        public IDataParameter AddParameter(string name, DataType type)
        {
            // The type argument leaves the result unchanged: each parameter is VarChar, with no
            // size here.
            return new SqlParameter(name, SqlDbType.VarChar);
        }

        public IDataParameter AddParameter(string name, DataType type, int size)
        {
            return new SqlParameter(name, SqlDbType.VarChar, size);
        }

        public IDbCommand NewCommand(CommandStruct cs, IDbConnection conn, IDbTransaction transaction)
        {
            IDbCommand command = conn.CreateCommand();
            command.CommandText = cs.CommandText;
            command.CommandType = cs.CommandType;
            command.Transaction = transaction;
            if (cs.Parameters != null)
            {
                foreach (IDataParameter parameter in cs.Parameters) command.Parameters.Add(parameter);
            }
            return command;
        }

        public object ExecuteScalar(CommandStruct cs)
        {
            return Run(conn => NewCommand(cs, conn, null).ExecuteScalar());
        }

        public void ExecuteNonQuery(CommandStruct cs)
        {
            Run(conn => NewCommand(cs, conn, null).ExecuteNonQuery());
        }

        /// <summary>
        /// One table per result set: "Table", "Table1", ...
        /// </summary>
        public DataSet ExecuteQueryDataSet(CommandStruct cs)
        {
            return Run(conn =>
            {
                DataSet ds = new DataSet();
                // The cast needs a SqlCommand, which NewConnection's SqlConnection makes; a
                // Connection of another provider fails here.
                new SqlDataAdapter((SqlCommand)NewCommand(cs, conn, null)).Fill(ds);
                return ds;
            });
        }

        public DataTable ExecuteQueryDataTable(string sql)
        {
            CommandStruct cs = new CommandStruct();
            cs.CommandText = sql;
            cs.CommandType = CommandType.Text;
            // Takes the first result set only. A command that returns none leaves the DataSet
            // without tables, and Tables[0] throws.
            return ExecuteQueryDataSet(cs).Tables[0];
        }

        /// <summary>
        /// Copies the table into a new temp table on Connection and returns its name
        /// (string.Empty: a new name).
        /// </summary>
        public string DataTableToSqlTmpTable(string tableName, DataTable table)
        {
            // An empty name gives "#Tmp" plus 32 hex digits. A # table dies with its session, so
            // later calls see it only while ManualConnection is true; otherwise Run disposes the
            // connection as this call returns.
            string name = string.IsNullOrEmpty(tableName) ? "#Tmp" + Guid.NewGuid().ToString("N") : tableName;
            return Run(conn => CopyToTempTable(conn, name, table));
        }

        internal static string CopyToTempTable(IDbConnection conn, string name, DataTable table)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("CREATE TABLE [").Append(name).Append("] (");
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if (i > 0) sql.Append(", ");
                // Brackets in column names are doubled: column A]B becomes [A]]B].
                sql.Append('[').Append(table.Columns[i].ColumnName.Replace("]", "]]")).Append("] ").Append(SqlType(table.Columns[i].DataType));
            }
            sql.Append(')');
            using (IDbCommand create = conn.CreateCommand())
            {
                create.CommandText = sql.ToString();
                create.ExecuteNonQuery();
            }

            sql.Length = 0;
            sql.Append("INSERT INTO [").Append(name).Append("] VALUES (");
            // With three columns this builds INSERT INTO [name] VALUES (@p0, @p1, @p2), shared by
            // every row.
            for (int i = 0; i < table.Columns.Count; i++) sql.Append(i > 0 ? ", @p" : "@p").Append(i);
            sql.Append(')');
            foreach (DataRow row in table.Rows)
            {
                // Deleted rows are skipped, since reading their current values throws.
                if (row.RowState == DataRowState.Deleted) continue;
                using (IDbCommand insert = conn.CreateCommand())
                {
                    insert.CommandText = sql.ToString();
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        IDbDataParameter parameter = insert.CreateParameter();
                        parameter.ParameterName = "@p" + i;
                        parameter.Value = row[i];
                        insert.Parameters.Add(parameter);
                    }
                    insert.ExecuteNonQuery();
                }
            }
            return name;
        }

        /// <summary>
        /// Types not listed, such as string, float or byte, become nvarchar(4000); decimals keep
        /// four places.
        /// </summary>
        private static string SqlType(Type type)
        {
            if (type == typeof(bool)) return "bit";
            if (type == typeof(short)) return "smallint";
            if (type == typeof(int)) return "int";
            if (type == typeof(long)) return "bigint";
            if (type == typeof(decimal)) return "decimal(18,4)";
            if (type == typeof(double)) return "float";
            if (type == typeof(DateTime)) return "datetime";
            if (type == typeof(Guid)) return "uniqueidentifier";
            return "nvarchar(4000)";
        }

        private T Run<T>(Func<IDbConnection, T> work)
        {
            IDbConnection conn = ManualConnection ? Connection : NewConnection();
            if (conn.State != ConnectionState.Open) conn.Open();
            try
            {
                return work(conn);
            }
            finally
            {
                // Only a connection opened for this call is disposed, also when work throws; the
                // shared one stays open.
                if (!ManualConnection) conn.Dispose();
            }
        }
    }
}
