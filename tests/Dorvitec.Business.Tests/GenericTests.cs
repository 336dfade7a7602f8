/*
 * Checks static helpers of Generic against the shared catalog: the report module list, lookups of
 * tables, columns and procedures, the Encrypt and EncryptEx round trip, filtering module tables by
 * edition, and reading options.
 */
using System.Data;
using Xunit;

namespace Dorvitec.Business.Tests
{
    public class GenericTests
    {
        public GenericTests() { Catalog.Ensure(); }

        [Fact]
        public void GetReportModuleList_ListsTheReportModules()
        {
            var list = Generic.GetReportModuleList();
            Assert.Contains("RptBalanceBy1", list);
            Assert.Contains("RptVipBalance", list);
        }

        [Fact]
        public void ExistColumnAndExistsTable_AnswerFromTheCatalogue()
        {
            Assert.True(Generic.ExistColumn("Right", "OrganizationID"));
            // Lower-case names match too, so the lookup ignores case.
            Assert.True(Generic.ExistColumn("right", "organizationid"));
            Assert.False(Generic.ExistColumn("Right", "NoSuchColumn"));
            Assert.False(Generic.ExistColumn("Warehouse", "OrganizationID"));
            Assert.True(Generic.ExistsTable("RightWareEdit"));
            Assert.False(Generic.ExistsTable("NoSuchTable"));
            // A procedure is not reported as a table, but IsExistObject finds it when asked for
            // that kind.
            Assert.False(Generic.ExistsTable("pn_UpdateRightFromChannelGroup"));
            Assert.True(Generic.IsExistObject("pn_UpdateRightFromChannelGroup", "IsProcedure"));
        }

        [Fact]
        public void EncryptTwice_GivesTheTextBack()
        {
            string encoded = Generic.Encrypt("A01;W01;15,25", "DorvitecSoft");
            Assert.NotEqual("A01;W01;15,25", encoded);
            // Encrypting the encoded text again with the same key gives the original back, so each
            // function undoes itself.
            Assert.Equal("A01;W01;15,25", Generic.Encrypt(encoded, "DorvitecSoft"));
            string password = Generic.EncryptEx("pass word 1", "KEY");
            Assert.NotEqual("pass word 1", password);
            Assert.Equal("pass word 1", Generic.EncryptEx(password, "KEY"));
        }

        [Fact]
        public void FilterUIModule_KeepsModulesOfTheEdition()
        {
            DataTable table = new DataTable();
            table.Columns.Add("ModuleID", typeof(string));
            table.Columns.Add("SoftExplain", typeof(string));
            table.Rows.Add("Abase", Generic.Encrypt("A01;W01", "DorvitecSoft"));
            table.Rows.Add("_Folder", Generic.Encrypt("A01", "DorvitecSoft"));
            table.Rows.Add("Wonly", Generic.Encrypt("W01", "DorvitecSoft"));
            // A copy is taken because FilterUIModule removes rows from the table it is given.
            DataTable vb = table.Copy();

            Generic.FilterUIModule(table, "A01");
            // Edition A01 keeps the rows whose encrypted list holds A01 and drops Wonly.
            Assert.Equal(new[] { "Abase", "_Folder" }, Ids(table));

            Generic.FilterUIModule(vb, "M01,W01", true);
            // With the third argument true and editions M01,W01, Abase and Wonly match W01 and
            // _Folder is dropped; the IDs that are kept gain the Eip_ prefix.
            Assert.Equal(new[] { "Eip_Abase", "Eip_Wonly" }, Ids(vb));
        }

        [Fact]
        public void GetOptions_ReadsTheOptionOrEmpty()
        {
            Catalog.Option("GenericTestOption", "yes");
            Assert.Equal("yes", Generic.GetOptions("GenericTestOption"));
            // A missing option gives an empty string, not null.
            Assert.Equal("", Generic.GetOptions("NoSuchOption"));
        }

        private static string[] Ids(DataTable table)
        {
            var ids = new string[table.Rows.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = table.Rows[i]["ModuleID"].ToString();
            return ids;
        }
    }
}
