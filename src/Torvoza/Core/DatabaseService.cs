using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Dorvitec.DB;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Torvoza.Core
{
    /// <summary>
    /// Enterprise Library access to the database of DataAccess's connection string.
    /// </summary>
    public static class DatabaseService
    {
        public static Database NewDatabase()
        {
            return new SqlDatabase(new DataAccess().ConnectionString);
        }

        /// <summary>
        /// Fills a DataSet with key information. The command has no connection: it opens its own.
        /// </summary>
        public static DataSet ExecuteDataSetWithKey(DbCommand cmd)
        {
            DataSet ds = new DataSet();
            using (SqlConnection conn = new SqlConnection(new DataAccess().ConnectionString))
            {
                cmd.Connection = conn;
                SqlDataAdapter adapter = new SqlDataAdapter((SqlCommand)cmd);
                adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                adapter.Fill(ds);
            }
            return ds;
        }

        /// <summary>
        /// Copies the table into a new global temp table on the open connection, so that commands
        /// on other connections read it too, and returns its name.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database database, DbConnection conn, DataTable table)
        {
            return DataAccess.CopyToTempTable(conn, NewTempTableName(), table);
        }

        public static string NewTempTableName()
        {
            return "##Tmp" + Guid.NewGuid().ToString("N");
        }
    }
}
