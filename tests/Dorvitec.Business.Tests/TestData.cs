/*
 * Test fixtures for the business tests, built from alternating name/value argument lists.
 * In-memory helpers (AddRow, Conditions, NewUser) build DataSets without touching the database.
 * Organization and Modules insert rows through Catalog. ModuleFile writes an XML module list to
 * disk and returns a handle whose Dispose deletes it, so callers should wrap it in a using block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Dorvitec.Business.Tests
{
    /// <summary>
    /// Rows that tests add, and the module tree they share.
    /// </summary>
    public static class TestData
    {
        public const string PasswordKey = "PASSWORD_ENCRYPTION_KEY";

        /// <summary>AddRow(table, "Column", value, ...)</summary>
        public static DataRow AddRow(DataTable table, params object[] namesAndValues)
        {
            DataRow row = table.NewRow();
            // Arguments are read in pairs, so an odd count throws on the missing value. A null
            // value is stored as DBNull.Value. For example, AddRow(t, "A", 1, "B", null) sets A to
            // 1 and B to DBNull.
            for (int i = 0; i < namesAndValues.Length; i += 2) row[(string)namesAndValues[i]] = namesAndValues[i + 1] ?? DBNull.Value;
            table.Rows.Add(row);
            return row;
        }

        /// <summary>The ID/DATA condition rows that the Find methods read.</summary>
        public static DataSet Conditions(params string[] idsAndData)
        {
            DataSet ds = new DataSet();
            DataTable table = ds.Tables.Add("Condition");
            table.Columns.Add("ID");
            table.Columns.Add("DATA");
            // Both columns are added without a type, so they hold strings. An odd number of
            // arguments throws.
            for (int i = 0; i < idsAndData.Length; i += 2) table.Rows.Add(idsAndData[i], idsAndData[i + 1]);
            return ds;
        }

        public static string[] Column(DataTable table, string column)
        {
            // A DBNull cell comes out as an empty string, because its ToString is empty.
            return table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();
        }

        /// <summary>The empty DataSet of SelectByUserNo with one Right row, saved by RightBusiness.Save.</summary>
        public static DataSet NewUser(string userNo, params object[] namesAndValues)
        {
            DataSet ds = RightBusiness.SelectByUserNo(userNo);
            // Default name and password are set first, so the extra pairs applied next can
            // override them. For example, NewUser("u1", "Password", null) leaves Password as
            // DBNull.
            DataRow row = AddRow(ds.Tables["Right"], "UserNo", userNo, "UserName", "Name " + userNo, "Password", "pw");
            for (int i = 0; i < namesAndValues.Length; i += 2) row[(string)namesAndValues[i]] = namesAndValues[i + 1] ?? DBNull.Value;
            return ds;
        }

        public static Guid Organization(string name, Guid? parent, int depth)
        {
            // The new id is returned so the caller can pass it as the parent of a child
            // organization.
            Guid id = Guid.NewGuid();
            Catalog.Sql("INSERT INTO RightOrganization (ID, ParentID, Organization, Depth) VALUES (@p0, @p1, @p2, @p3)", id, parent, name, depth);
            return id;
        }

        /// <summary>
        /// UIModuleNet rows: folders, modules of the edition lists, a hidden module and a report tree.
        /// SoftExplain holds the editions encoded with Generic.Encrypt.
        /// </summary>
        public static void Modules()
        {
            // Seeding runs only against an empty table, so edits to the rows below do not reach a
            // database that already has modules.
            if (Convert.ToInt32(Catalog.Scalar("SELECT COUNT(*) FROM UIModuleNet")) > 0) return;
            // Rows whose ParentID is 0 head the tree here: the _Base folder, the _Reports folder
            // and the _EmptyReports folder.
            object[][] modules =
            {
                // ID, ParentID, ModuleID, isModule, isReport, editions, isVisible, VersionType, DisplayIndex
                new object[] { 1, 0, "_Base", 0, 0, "A01;W01", 1, "V1", 5 },
                new object[] { 2, 1, "Abase", 1, 0, "A01", 1, "V1", null },
                new object[] { 3, 1, "PosVIP", 1, 0, "W01", 1, "V2", null },
                new object[] { 4, 1, "VipGrade", 1, 0, "W01", 1, "V2", null },
                new object[] { 5, 1, "HiddenMod", 1, 0, "A01", 0, "V1", null },
                new object[] { 6, 0, "_Reports", 0, 1, "A01", 1, "V1", null },
                new object[] { 7, 6, "RptBalanceBy1", 1, 1, "A01", 1, "V1", null },
                new object[] { 8, 6, "RptUnlisted", 1, 1, "A01", 1, "V1", null },
                new object[] { 9, 0, "_EmptyReports", 0, 1, "A01", 1, "V1", null },
                new object[] { 10, 9, "RptGone", 1, 1, "A01", 1, "V1", null },
                new object[] { 55001, 6, "RptHigh", 1, 1, "A01", 1, "V1", null },
            };
            // Depth is always 1, and ModuleName repeats ModuleID because @p2 fills both. The
            // edition list is encrypted with the same key that ModuleFile uses.
            foreach (object[] m in modules)
                Catalog.Sql("INSERT INTO UIModuleNet (ID, ParentID, Depth, ModuleID, ModuleName, isModule, isReport, SoftExplain, isVisible, VersionType, DisplayIndex) " +
                    "VALUES (@p0, @p1, 1, @p2, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                    m[0], m[1], m[2], m[3], m[4], Generic.Encrypt((string)m[5], "DorvitecSoft"), m[6], m[7], m[8]);
        }

        /// <summary>
        /// The module file the code looks for: BaseDirectory + "\UIModuleNet.xml", on Linux a file
        /// named "\UIModuleNet.xml" in the base directory. Removed when disposed.
        /// </summary>
        public static IDisposable ModuleFile(params string[] moduleIds)
        {
            DataSet ds = new DataSet("UIModuleNet");
            DataTable table = ds.Tables.Add("Module");
            foreach (string column in new[] { "id", "ParentID", "Depth", "ModuleID", "ModuleName", "isModule", "isReport", "SoftExplain" })
                table.Columns.Add(column);
            // Ids run 1, 2, 3 and so on in argument order. Every module is top-level, is not a
            // report, and lists only edition A01.
            for (int i = 0; i < moduleIds.Length; i++)
                table.Rows.Add(i + 1, 0, 1, moduleIds[i], moduleIds[i], 1, 0, Generic.Encrypt("A01", "DorvitecSoft"));
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\UIModuleNet.xml";
            ds.WriteXml(path);
            return new Remover(path);
        }

        private sealed class Remover : IDisposable
        {
            private readonly string path;
            public Remover(string path) { this.path = path; }
            /// <summary>
            /// File.Delete does nothing if the file is already gone, so disposing twice does not
            /// throw.
            /// </summary>
            public void Dispose() { File.Delete(path); }
        }
    }
}
