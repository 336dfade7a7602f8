// SQL Server stand-in (stubs/): the System.Data.SqlClient types that the project calls, running
// each T-SQL batch on an SQLite file through Microsoft.Data.Sqlite (see TSqlEngine). SQL Server
// cannot run on this machine; on a real server the System.Data.SqlClient package goes back in.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        private string _connectionString = string.Empty;
        private string _dataSource = string.Empty;
        private string _catalog = string.Empty;

        internal SqliteConnection Inner { get; private set; }
        internal SqlTransaction ActiveTransaction { get; set; }
        // ## tables made on this connection: seen by every connection, dropped when this one closes.
        internal List<string> GlobalTempTables { get; } = new List<string>();

        public SqlConnection() { }

        public SqlConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value ?? string.Empty;
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = _connectionString };
                _dataSource = builder.TryGetValue("Data Source", out object source) || builder.TryGetValue("Server", out source) ? source.ToString() : string.Empty;
                _catalog = builder.TryGetValue("Initial Catalog", out object catalog) || builder.TryGetValue("Database", out catalog) ? catalog.ToString() : "master";
            }
        }

        public override string Database => _catalog;
        public override string DataSource => _dataSource;
        public override string ServerVersion => "SQLite " + (Inner?.ServerVersion ?? string.Empty);
        public override ConnectionState State => Inner == null ? ConnectionState.Closed : ConnectionState.Open;

        public override void Open()
        {
            if (Inner != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            // Only a local server name is accepted, unlike SqlClient, which connects over the
            // network. The database becomes a SQLite file in the application folder, named after
            // the catalog, or master when none is given.
            string host = _dataSource.Split('\\', ',')[0].Trim().ToLowerInvariant();
            if (host != "(local)" && host != "localhost" && host != ".")
                throw new InvalidOperationException(string.Format(
                    "A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server '{0}' was not found or was not accessible.", _dataSource));
            string file = Path.Combine(AppContext.BaseDirectory, _catalog + ".db");
            SqliteConnection inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 30 }.ToString());
            inner.Open();
            TSqlEngine.Prepare(inner);
            Inner = inner;
        }

        public override void Close()
        {
            if (Inner == null) return;
            if (ActiveTransaction != null) ActiveTransaction.Rollback();
            foreach (string table in GlobalTempTables)
            {
                using (SqliteCommand drop = Inner.CreateCommand())
                {
                    drop.CommandText = "DROP TABLE IF EXISTS " + TSqlTranslator.Quote(table);
                    drop.ExecuteNonQuery();
                }
            }
            GlobalTempTables.Clear();
            Inner.Dispose();
            Inner = null;
        }

        /// <summary>
        /// Always throws, unlike SqlClient, which switches the connection to the named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (Inner == null) throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            if (ActiveTransaction != null) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            ActiveTransaction = new SqlTransaction(this, Inner.BeginTransaction());
            return ActiveTransaction;
        }

        protected override DbCommand CreateDbCommand() { return new SqlCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlTransaction : DbTransaction
    {
        private readonly SqlConnection _connection;

        internal SqliteTransaction Inner { get; }

        internal SqlTransaction(SqlConnection connection, SqliteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection => _connection;
        /// <summary>
        /// Always ReadCommitted, whatever level was asked for, unlike SqlClient, which reports the
        /// requested level.
        /// </summary>
        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;

        public override void Commit() { Inner.Commit(); _connection.ActiveTransaction = null; }

        public override void Rollback() { Inner.Rollback(); _connection.ActiveTransaction = null; }
    }

    public sealed class SqlCommand : DbCommand
    {
        private readonly SqlParameterCollection _parameters = new SqlParameterCollection();

        public SqlCommand() { }

        public SqlCommand(string commandText) { CommandText = commandText; }

        public SqlCommand(string commandText, SqlConnection connection) { CommandText = commandText; Connection = connection; }

        public override string CommandText { get; set; } = string.Empty;
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlConnection Connection { get; set; }
        public new SqlParameterCollection Parameters => _parameters;
        public new SqlTransaction Transaction { get; set; }

        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (SqlConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;

        protected override DbTransaction DbTransaction
        {
            get { return Transaction; }
            set { Transaction = (SqlTransaction)value; }
        }

        /// <summary>
        /// Both do nothing here; SqlClient's Cancel tries to stop a running command and Prepare
        /// readies it on the server.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() { return new SqlParameter(); }

        public override int ExecuteNonQuery() { return Run(out _); }

        public override object ExecuteScalar()
        {
            Run(out List<DataTable> results);
            DataTable first = results.FirstOrDefault();
            return first == null || first.Rows.Count == 0 ? null : first.Rows[0][0];
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The whole result is read before the reader is returned. SqlClient instead streams
            // rows and closes a CloseConnection connection only when the reader closes.
            Run(out List<DataTable> results);
            // The results are read in full, so a reader that closes the connection can close it now.
            if ((behavior & CommandBehavior.CloseConnection) != 0) Connection.Close();
            if (results.Count == 0) results.Add(new DataTable());
            return new DataTableReader(results.ToArray());
        }

        private int Run(out List<DataTable> results)
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command requires an open and available Connection.");
            if (Connection.ActiveTransaction != Transaction)
                throw new InvalidOperationException("The command requires the transaction of its connection when the connection is in a pending local transaction.");
            TSqlEngine engine = new TSqlEngine(Connection);
            results = engine.Results;
            // Only each parameter's Value goes in. Direction is ignored, and output or return
            // values are never written back, unlike SqlClient.
            Dictionary<string, object> parameters = _parameters.Cast<SqlParameter>().ToDictionary(p => TSqlEngine.VariableKey(p.ParameterName), p => p.Value);
            if (CommandType == CommandType.StoredProcedure) engine.ExecuteProcedure(CommandText, parameters);
            else engine.ExecuteBatch(CommandText, parameters);
            return engine.RowsAffected;
        }
    }

    public sealed class SqlParameter : DbParameter
    {
        public SqlParameter() { }

        /// <summary>
        /// DbType stays String whatever SqlDbType is given, unlike SqlClient, where setting
        /// SqlDbType also sets the matching DbType.
        /// </summary>
        public SqlParameter(string parameterName, SqlDbType dbType) { ParameterName = parameterName; SqlDbType = dbType; }

        public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType) { Size = size; }

        public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = string.Empty;
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = string.Empty;
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType() { DbType = DbType.String; }
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> _items = new List<SqlParameter>();

        public override int Count => _items.Count;
        public override object SyncRoot => _items;

        public override int Add(object value) { _items.Add((SqlParameter)value); return _items.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) Add(value); }
        public override void Clear() { _items.Clear(); }
        public override bool Contains(object value) { return _items.Contains(value as SqlParameter); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
        public override int IndexOf(object value) { return _items.IndexOf(value as SqlParameter); }
        public override int IndexOf(string parameterName)
        {
            return _items.FindIndex(p => TSqlEngine.VariableKey(p.ParameterName) == TSqlEngine.VariableKey(parameterName));
        }
        public override void Insert(int index, object value) { _items.Insert(index, (SqlParameter)value); }
        public override void Remove(object value) { _items.Remove(value as SqlParameter); }
        public override void RemoveAt(int index) { _items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { _items.RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return _items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return _items[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { _items[index] = (SqlParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { _items[IndexOf(parameterName)] = (SqlParameter)value; }
    }

    public sealed class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter() { }

        public SqlDataAdapter(SqlCommand selectCommand) { SelectCommand = selectCommand; }

        public new SqlCommand SelectCommand
        {
            get { return (SqlCommand)base.SelectCommand; }
            set { base.SelectCommand = value; }
        }
    }
}
