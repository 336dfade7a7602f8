/*
 * Checks how RightBusiness reads and writes per-user module rights, using the module list that the
 * constructor's setup leaves in the database. Each test inserts RightAdd rows under its own user
 * number, so one test's rows stay out of another test's queries. The tests cover which modules
 * each edition code exposes, how duplicate rows for one module merge, and how the
 * AccessRightCompatibleVB option changes the Eip_ prefix. They also cover how a module file on
 * disk replaces the database as the source of the module list.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using static Dorvitec.Business.Tests.TestData;

namespace Dorvitec.Business.Tests
{
    /// <summary>RightBusiness operations on module rights.</summary>
    public class RightBusinessModuleTests
    {
        public RightBusinessModuleTests()
        {
            Catalog.Ensure();
            // xUnit builds a new instance for every test, so this setup runs before each one; no
            // test inserts the module IDs asserted below, such as Abase, PosVIP, VipGrade,
            // HiddenMod and _Base.
            Modules();
        }

        [Fact]
        public void SelectAllRightAddByUserNo_FiltersByEditionAndMergesRights()
        {
            // Two rows for one user and module with opposite flags; the merged row below must read
            // 1 for both AddNew and ReadRec, so a flag survives the merge if any row sets it.
            Catalog.Sql("INSERT INTO RightAdd (UserNo, ModuleID, AddNew, ReadRec) VALUES ('MA_U', 'Abase', 1, 0), ('MA_U', 'Abase', 0, 1)");

            // The edition is passed in lower case here and must still select the set that contains
            // PosVIP and leaves out HiddenMod.
            DataSet eip = RightBusiness.SelectAllRightAddByUserNo("MA_U", "eip");
            string[] visible = Column(eip.Tables["UIModuleNet"], "ModuleID");
            Assert.Contains("PosVIP", visible);
            Assert.DoesNotContain("HiddenMod", visible);
            // Callers must not expect a SoftExplain column in the module table returned by this
            // method.
            Assert.False(eip.Tables["UIModuleNet"].Columns.Contains("SoftExplain"));
            DataRow merged = eip.Tables["RightAdd"].Rows.Cast<DataRow>().Single(r => (string)r["ModuleID"] == "Abase");
            Assert.Equal(1, Convert.ToInt32(merged["AddNew"]));
            Assert.Equal(1, Convert.ToInt32(merged["ReadRec"]));

            // Edition VIP narrows the list to exactly these two modules in this order, with no
            // folder rows.
            Assert.Equal(new[] { "PosVIP", "VipGrade" }, Column(RightBusiness.SelectAllRightAddByUserNo("MA_U", "VIP").Tables[0], "ModuleID"));
            // D05 drops Abase but keeps PosVIP, while POS below keeps Abase and drops VipGrade, so
            // the two filters are not the same.
            string[] d05 = Column(RightBusiness.SelectAllRightAddByUserNo("MA_U", "D05").Tables[0], "ModuleID");
            Assert.DoesNotContain("Abase", d05);
            Assert.Contains("PosVIP", d05);
            string[] pos = Column(RightBusiness.SelectAllRightAddByUserNo("MA_U", "POS").Tables[0], "ModuleID");
            Assert.DoesNotContain("VipGrade", pos);
            Assert.Contains("Abase", pos);
            string[] w01 = Column(RightBusiness.SelectAllRightAddByUserNo("MA_U", "W01").Tables[0], "ModuleID");
            // W01 returns the _Base folder and the two VIP modules in that order, without Abase.
            Assert.Equal(new[] { "_Base", "PosVIP", "VipGrade" }, w01);
        }

        [Fact]
        public void SelectRightAddByUserNo_ReadsTheDatabaseWithAndWithoutTheEipPrefix()
        {
            // Modify is stored on Abase under the plain ID and on PosVIP under the Eip_ form;
            // which of the two reads back as set depends on the compatibility option.
            Catalog.Sql("INSERT INTO RightAdd (UserNo, ModuleID, Modify) VALUES ('MR_U', 'Abase', 1), ('MR_U', 'Eip_PosVIP', 1)");
            // No module file exists, so this test exercises the database path; the next test shows
            // the file taking over when it exists.
            Assert.False(RightBusiness.IsExistUIModuleNetXmlFile());

            DataTable plain = RightBusiness.SelectRightAddByUserNo("MR_U", "EIP").Tables["RightAdd"];
            // Looking up MODIFY in upper case still finds the Modify column, because DataTable
            // column lookup falls back to a case-insensitive match.
            Assert.Equal(true, plain.Rows.Cast<DataRow>().Single(r => (string)r["ModuleID"] == "Abase")["MODIFY"]);
            // The Eip_PosVIP row does not feed plain PosVIP, which therefore reads false.
            Assert.Equal(false, plain.Rows.Cast<DataRow>().Single(r => (string)r["ModuleID"] == "PosVIP")["MODIFY"]);

            // With AccessRightCompatibleVB set, every ID gains the Eip_ prefix and the matches
            // flip: Eip_PosVIP finds its stored row, while Eip_Abase no longer finds the plain
            // Abase row.
            Catalog.WithOption("AccessRightCompatibleVB", () =>
            {
                DataTable vb = RightBusiness.SelectRightAddByUserNo("MR_U", "EIP").Tables["RightAdd"];
                Assert.All(Column(vb, "ModuleID"), id => Assert.StartsWith("Eip_", id));
                Assert.Equal(true, vb.Rows.Cast<DataRow>().Single(r => (string)r["ModuleID"] == "Eip_PosVIP")["MODIFY"]);
                Assert.Equal(false, vb.Rows.Cast<DataRow>().Single(r => (string)r["ModuleID"] == "Eip_Abase")["MODIFY"]);
            });
        }

        [Fact]
        public void SelectRightAddByUserNo_ReadsTheModuleFileFirst()
        {
            Catalog.Sql("INSERT INTO RightAdd (UserNo, ModuleID, Post) VALUES ('MX_U', 'FileMod', 1)");
            // ModuleFile lists FileMod and OtherMod and is removed on dispose; the check after the
            // block expects the file to be gone.
            using (ModuleFile("FileMod", "OtherMod"))
            {
                Assert.True(RightBusiness.IsExistUIModuleNetXmlFile());
                // While the file exists, the rows follow the file's IDs in file order; FileMod
                // takes its stored Post flag, and OtherMod, which has no RightAdd row, reads
                // false.
                DataTable rights = RightBusiness.SelectRightAddByUserNo("MX_U", "A01").Tables["RightAdd"];
                Assert.Equal(new[] { "FileMod", "OtherMod" }, Column(rights, "ModuleID"));
                Assert.Equal(new object[] { true, false }, rights.Rows.Cast<DataRow>().Select(r => r["Post"]).ToArray());
            }
            Assert.False(RightBusiness.IsExistUIModuleNetXmlFile());
        }

        [Fact]
        public void SelectRightAddByUserNoAndSaveRightAdd_RoundTripTheUIModuleRights()
        {
            // One visible module, one with isVisible 0, and one with ID 130001; only OldMod may
            // come back below.
            Catalog.Sql("INSERT INTO UIModule (ID, ParentID, Depth, ModuleID, ModuleName, isModule, isReport, isVisible) VALUES " +
                        "(1, 0, 1, 'OldMod', 'Old', 1, 0, 1), (2, 0, 1, 'OldHidden', 'Hidden', 1, 0, 0), (130001, 0, 1, 'OldHigh', 'High', 1, 0, 1)");
            Catalog.Sql("INSERT INTO RightAdd (UserNo, ModuleID, ReadRec) VALUES ('MS_U', 'OldMod', 1), ('MS_U', 'Stale', 1)");

            DataSet ds = RightBusiness.SelectRightAddByUserNo("MS_U");
            // The single row shows that the hidden module, the 130001 module and the Stale right,
            // which has no UIModule entry, are all left out.
            Assert.Equal(new[] { "OldMod" }, Column(ds.Tables["RightAdd"], "ModuleID"));
            Assert.Equal(true, ds.Tables["RightAdd"].Rows[0]["ReadRec"]);

            ds.Tables["RightAdd"].Rows[0]["MODIFY"] = true;
            // After the save only OldMod remains for the user, with the edited Modify and the
            // original ReadRec, so Stale is gone and the stored rows match the DataSet.
            RightBusiness.SaveRightAdd(ds, "MS_U");

            DataTable saved = Catalog.Table("SELECT ModuleID, Modify, ReadRec FROM RightAdd WHERE UserNo = 'MS_U'");
            Assert.Equal(new[] { "OldMod" }, Column(saved, "ModuleID"));
            Assert.Equal(new object[] { true, true }, new[] { saved.Rows[0]["Modify"], saved.Rows[0]["ReadRec"] });
        }

        [Fact]
        public void GetUIModuleNetByRightAndGetRightAddByUser_GiveTheUsersModules()
        {
            // Abase holds ReadRec under the plain ID, PosVIP holds it only under the Eip_ ID, and
            // VipGrade holds AddIn without ReadRec.
            Catalog.Sql("INSERT INTO RightAdd (UserNo, ModuleID, ReadRec, AddIn) VALUES ('MT_U', 'Abase', 1, 0), ('MT_U', 'Eip_PosVIP', 1, 0), ('MT_U', 'VipGrade', 0, 1)");

            // With false, the tree keeps _Base and Abase but neither PosVIP nor VipGrade; passing
            // true below brings PosVIP in.
            string[] tree = Column(RightBusiness.GetUIModuleNetByRight("MT_U", false).Tables["UIModuleNet"], "ModuleID");
            Assert.Contains("_Base", tree);
            Assert.Contains("Abase", tree);
            Assert.DoesNotContain("PosVIP", tree);
            Assert.DoesNotContain("VipGrade", tree);
            Assert.Contains("PosVIP", Column(RightBusiness.GetUIModuleNetByRight("MT_U", true).Tables[0], "ModuleID"));

            DataTable rights = RightBusiness.GetRightAddByUser("MT_U").Tables["RightAdd"];
            // The stored IDs come back raw, with the prefix kept; they are sorted here because the
            // method's own order is not asserted.
            Assert.Equal(new[] { "Abase", "Eip_PosVIP", "VipGrade" }, Column(rights, "ModuleID").OrderBy(x => x, StringComparer.Ordinal));
            // The prefixed row carries VersionType V2.
            Assert.Equal("V2", rights.Rows.Cast<DataRow>().Single(r => (string)r["ModuleID"] == "Eip_PosVIP")["VersionType"]);
        }
    }
}
