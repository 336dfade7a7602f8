// Stand-in for Enterprise Library Data (stubs/), which no package registry serves: the Database
// members that the project calls, and the SQL Server Database that DatabaseService creates.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        protected Database(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        public abstract DbConnection CreateConnection();

        protected abstract DbCommand CreateCommand();

        protected abstract DbDataAdapter CreateDataAdapter(DbCommand command);

        public DbCommand GetSqlStringCommand(string query)
        {
            DbCommand command = CreateCommand();
            command.CommandText = query;
            command.CommandType = CommandType.Text;
            return command;
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            DbCommand command = CreateCommand();
            command.CommandText = storedProcedureName;
            command.CommandType = CommandType.StoredProcedure;
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name.StartsWith("@") ? name : "@" + name;
            parameter.DbType = dbType;
            parameter.Direction = ParameterDirection.Input;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        // Tables come back as "Table", "Table1", ...
        public DataSet ExecuteDataSet(DbCommand command)
        {
            DataSet dataSet = new DataSet();
            using (DbDataAdapter adapter = CreateDataAdapter(command))
                Run(command, () => adapter.Fill(dataSet));
            return dataSet;
        }

        public object ExecuteScalar(DbCommand command)
        {
            object value = null;
            Run(command, () => value = command.ExecuteScalar());
            return value;
        }

        // A command with no connection gets one of its own, which closes with the reader.
        public IDataReader ExecuteReader(DbCommand command)
        {
            if (command.Connection != null) return command.ExecuteReader();
            DbConnection connection = CreateConnection();
            connection.Open();
            command.Connection = connection;
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        // A command with no connection runs on a connection of its own.
        private void Run(DbCommand command, Action action)
        {
            // A command that already has a connection runs on it here, while Enterprise Library's
            // Database opens a connection of its own for every call and puts it on the command.
            if (command.Connection != null)
            {
                action();
                return;
            }
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                try
                {
                    action();
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString) : base(connectionString) { }

        public override DbConnection CreateConnection() { return new SqlConnection(ConnectionString); }

        protected override DbCommand CreateCommand() { return new SqlCommand(); }

        protected override DbDataAdapter CreateDataAdapter(DbCommand command) { return new SqlDataAdapter((SqlCommand)command); }
    }
}
