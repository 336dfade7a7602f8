/*
 * Builds the test catalog once per run and gives tests small helpers that run SQL through
 * DataAccess. The first call to any helper goes through Ensure, which forces a Lazy. That Lazy
 * deletes DorvitecTest.db and its -wal and -shm files from the application's base directory, then
 * runs Schema.sql batch by batch. Every command is built by Command, which binds the arguments in
 * order as @p0, @p1 and so on. Test parallelization is off for the assembly because all tests
 * share this one catalog.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Dorvitec.DB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvitec.Business.Tests
{
    /// <summary>
    /// A fresh catalog made from the schema that ships with the library, through DataAccess.
    /// Tests share it and keep to their own keys.
    /// </summary>
    public sealed class Catalog
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs this body at most once per process, so later tests
        /// do not rebuild the schema.
        /// </summary>
        private static readonly Lazy<bool> created = new Lazy<bool>(() =>
        {
            foreach (string suffix in new[] { "", "-wal", "-shm" })
                File.Delete(Path.Combine(AppContext.BaseDirectory, "DorvitecTest.db" + suffix));
            string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
            // Splits at lines holding only GO, the batch separator of SQL Server scripts; pieces
            // that are blank after trimming are skipped.
            foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline))
                if (batch.Trim().Length > 0) new DataAccess().ExecuteNonQuery(Command(new DataAccess(), batch, new object[0]));
            return true;
        });

        public static void Ensure()
        {
            // Reading Value is what runs the schema on first use; the result itself is not needed.
            bool ready = created.Value;
        }

        /// <summary>Runs SQL with parameters @p0, @p1, ... through DataAccess.</summary>
        public static void Sql(string sql, params object[] values)
        {
            Ensure();
            DataAccess da = new DataAccess();
            da.ExecuteNonQuery(Command(da, sql, values));
        }

        public static object Scalar(string sql, params object[] values)
        {
            Ensure();
            DataAccess da = new DataAccess();
            return da.ExecuteScalar(Command(da, sql, values));
        }

        public static DataTable Table(string sql, params object[] values)
        {
            Ensure();
            DataAccess da = new DataAccess();
            return da.ExecuteQueryDataSet(Command(da, sql, values)).Tables[0];
        }

        public static void Option(string name, string data)
        {
            // Deleting before inserting leaves a single row for the name whether or not it was set
            // before.
            Sql("DELETE FROM Options WHERE Name = @p0 INSERT INTO Options (Name, Data) VALUES (@p0, @p1)", name, data);
        }

        /// <summary>Runs the action with the option set to "1", then sets it back to "0".</summary>
        public static void WithOption(string name, Action action)
        {
            Option(name, "1");
            try
            {
                action();
            }
            finally
            {
                Option(name, "0");
            }
        }

        private static DataAccess.CommandStruct Command(DataAccess da, string sql, object[] values)
        {
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sql;
            cs.CommandType = CommandType.Text;
            cs.Parameters = new IDataParameter[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                cs.Parameters[i] = da.AddParameter("@p" + i, DataAccess.DataType.AnsiString);
                // Every parameter is declared AnsiString whatever the argument's type, and a null
                // argument is sent as DBNull.
                cs.Parameters[i].Value = values[i] ?? DBNull.Value;
            }
            return cs;
        }
    }
}
