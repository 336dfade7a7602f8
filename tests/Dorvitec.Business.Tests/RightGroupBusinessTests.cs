/*
 * Checks RightGroupBusiness across group lookups, organisation-scoped search, header and member
 * reads, the module-rights grid, save and delete. The grid comes from the edition's module list,
 * or from a module file when one exists, and is narrowed to the modules that a granting user
 * holds. Save writes the header and GroupRightAdd, then recomputes RightAdd for each member from
 * all of that member's groups. It also deletes report scheme fields that members lose.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using static Dorvitec.Business.Tests.TestData;

namespace Dorvitec.Business.Tests
{
    public class RightGroupBusinessTests
    {
        public RightGroupBusinessTests()
        {
            Catalog.Ensure();
            Modules();
        }

        /// <summary>
        /// Single throws when the module is missing or listed twice, so each use also asserts
        /// exactly one row for that ModuleID.
        /// </summary>
        private static DataRow Module(DataTable table, string moduleId)
        {
            return table.Rows.Cast<DataRow>().Single(r => (string)r["ModuleID"] == moduleId);
        }

        [Fact]
        public void ExistsAndIsContainsUser()
        {
            Catalog.Sql("INSERT INTO GroupRight (GroupID, GroupName) VALUES ('GE_G', 'g'), ('GE_Empty', 'e')");
            Catalog.Sql("INSERT INTO RightGroup (UserNo, GroupID) VALUES ('GE_U', 'GE_G')");
            Assert.True(RightGroupBusiness.Exists("GE_G"));
            Assert.False(RightGroupBusiness.Exists("GE_None"));
            Assert.True(RightGroupBusiness.IsContainsUser("GE_G"));
            // A group with no RightGroup rows reports no users, even though it exists.
            Assert.False(RightGroupBusiness.IsContainsUser("GE_Empty"));
        }

        [Fact]
        public void Find_MatchesAnywhereAndKeepsToTheCallersOrganisation()
        {
            Guid mine = Organization("GF mine", null, 0), other = Organization("GF other", null, 0), below = Organization("GF below", mine, 1);
            Catalog.Sql("INSERT INTO GroupRight (GroupID, GroupName, OrganizationID) VALUES ('GF_A1', 'Sales', @p0), ('GF_B1', 'Stock', @p1), ('GF_A2', 'Sale', @p2)", mine, other, below);
            Catalog.Sql("INSERT INTO [Right] (UserNo, OrganizationID) VALUES ('GF_U', @p0)", mine);

            // Unlike RightBusiness.Find, conditions apply without a __UserNo row; the value is
            // trimmed and matched anywhere in the ID, so F_ finds all three groups.
            Assert.Equal(new[] { "GF_A1", "GF_B1", "GF_A2" }, Column(RightGroupBusiness.Find(Conditions("groupid", " F_ ")).Tables["GroupRight"], "GroupID"));
            // Both conditions must hold; toc matches inside the group name Stock.
            Assert.Equal(new[] { "GF_B1" }, Column(RightGroupBusiness.Find(Conditions("GroupID", "GF_", "groupname", "toc")).Tables[0], "GroupID"));
            Catalog.WithOption("IsRightControl", () =>
            {
                // With IsRightControl on, GF_U sees groups of its own organisation and of the
                // organisation created beneath it, but not GF_B1.
                Assert.Equal(new[] { "GF_A1", "GF_A2" }, Column(RightGroupBusiness.Find(Conditions("__UserNo", "GF_U", "groupid", "GF_")).Tables[0], "GroupID"));
                Assert.Equal(3, RightGroupBusiness.Find(Conditions("__UserNo", "SYSTEM", "groupid", "GF_")).Tables[0].Rows.Count);
            });
            // With the option off, the caller's organisation is ignored.
            Assert.Equal(3, RightGroupBusiness.Find(Conditions("__UserNo", "GF_U", "groupid", "GF_")).Tables[0].Rows.Count);
        }

        [Fact]
        public void SelectByGroupIDAndSelectUsersByGroupID()
        {
            Guid org = Organization("GS org", null, 0);
            Catalog.Sql("INSERT INTO Customer (Customer_ID, Abbrev) VALUES ('GS_CH', 'chan')");
            Catalog.Sql("INSERT INTO GroupRight (GroupID, GroupName, ChannelID, OrganizationID) VALUES ('GS_G', 'g', 'GS_CH', @p0)", org);
            Catalog.Sql("INSERT INTO [Right] (UserNo, UserName) VALUES ('GS_U', 'Known')");
            // GS_Gone is a member with no Right row.
            Catalog.Sql("INSERT INTO RightGroup (UserNo, GroupID) VALUES ('GS_U', 'GS_G'), ('GS_Gone', 'GS_G')");

            DataRow header = RightGroupBusiness.SelectByGroupID("GS_G").Tables["GroupRight"].Rows[0];
            // The header row carries the Customer abbreviation and the organisation name alongside
            // the group's own name.
            Assert.Equal(new object[] { "g", "chan", "GS org" }, new[] { header["GroupName"], header["ChannelAbbrev"], header["Organization"] });

            DataTable users = RightGroupBusiness.SelectUsersByGroupID("GS_G").Tables["RightGroupUsers"];
            Assert.Equal(new[] { "GS_Gone", "GS_U" }, Column(users, "UserNo").OrderBy(u => u, StringComparer.Ordinal));
            // Members with no Right row are still listed, with DBNull as the name.
            Assert.Equal(DBNull.Value, users.Rows.Cast<DataRow>().Single(r => (string)r["UserNo"] == "GS_Gone")["UserName"]);
        }

        [Fact]
        public void SelectRightAddByGroupID_OffersTheModulesOfTheEdition()
        {
            Catalog.Sql("INSERT INTO GroupRightAdd (GroupID, ModuleID, AddNew) VALUES ('GA_G', 'Abase', 1)");
            Catalog.Sql("INSERT INTO RightAdd (UserNo, ModuleID, ReadRec) VALUES ('GA_U', 'Abase', 1), ('GA_U', 'PosVIP', 0)");

            // Every module of the edition is offered; modules with no group row, such as PosVIP,
            // read false, and HiddenMod is never offered.
            DataTable all = RightGroupBusiness.SelectRightAddByGroupID("GA_G", "EIP").Tables["GroupRightAdd"];
            Assert.Equal(true, Module(all, "Abase")["AddNew"]);
            Assert.Equal(false, Module(all, "PosVIP")["AddNew"]);
            Assert.DoesNotContain("HiddenMod", Column(all, "ModuleID"));
            Assert.False(all.Columns.Contains("SoftExplain"));
            // The edition is given in lower case here and still yields exactly the two VIP
            // modules.
            Assert.Equal(new[] { "PosVIP", "VipGrade" }, Column(RightGroupBusiness.SelectRightAddByGroupID("GA_G", "vip").Tables[0], "ModuleID"));
            Assert.DoesNotContain("Abase", Column(RightGroupBusiness.SelectRightAddByGroupID("GA_G", "D05").Tables[0], "ModuleID"));
            Assert.DoesNotContain("VipGrade", Column(RightGroupBusiness.SelectRightAddByGroupID("GA_G", "D01").Tables[0], "ModuleID"));
            Assert.Equal(new[] { "_Base", "PosVIP", "VipGrade" }, Column(RightGroupBusiness.SelectRightAddByGroupID("GA_G", "W01").Tables[0], "ModuleID"));

            // The user may grant the modules the user holds a right on, and the folders.
            string[] granted = Column(RightGroupBusiness.SelectRightAddByGroupID("GA_U", "GA_G", "EIP").Tables["GroupRightAdd"], "ModuleID");
            Assert.Contains("Abase", granted);
            Assert.Contains("_Base", granted);
            Assert.DoesNotContain("PosVIP", granted);
            // W01 does not contain Abase, so of the user's rights only the folder remains.
            Assert.Equal(new[] { "_Base" }, Column(RightGroupBusiness.SelectRightAddByGroupID("GA_U", "GA_G", "W01").Tables[0], "ModuleID"));

            using (ModuleFile("Abase", "FileOnly"))
            {
                // With a module file present, the grid is exactly the file's two IDs in file
                // order, with the group's stored AddNew joined on.
                DataTable file = RightGroupBusiness.SelectRightAddByGroupID("GA_U", "GA_G", "A01").Tables["GroupRightAdd"];
                Assert.Equal(new[] { "Abase", "FileOnly" }, Column(file, "ModuleID"));
                Assert.Equal(true, Module(file, "Abase")["AddNew"]);
                // The overload without a granting user follows the file as well.
                Assert.Equal(new[] { "Abase", "FileOnly" }, Column(RightGroupBusiness.SelectRightAddByGroupID("GA_G", "EIP").Tables[0], "ModuleID"));
            }
        }

        [Fact]
        public void SelectRightAddByGroupID_KeepsListedReportsAndDropsEmptyReportFolders()
        {
            Catalog.Sql("INSERT INTO GroupRightAdd (GroupID, ModuleID, ReadRec) VALUES ('GR_G', 'RptBalanceBy1', 1)");

            DataTable modules = RightGroupBusiness.SelectRightAddByGroupID("GR_G").Tables["GroupRightAdd"];

            string[] ids = Column(modules, "ModuleID");
            // Without an edition, _Base is listed with its modules and then _Reports with its
            // reports; RptHigh appears with no rights, and the _EmptyReports folder, which the
            // user list below shows exists, is dropped.
            Assert.Equal(new[] { "_Base", "Abase", "PosVIP", "VipGrade", "_Reports", "RptBalanceBy1", "RptHigh" }, ids);
            Assert.Equal(true, Module(modules, "RptBalanceBy1")["ReadRec"]);
        }

        [Fact]
        public void SelectGroupRightByGroupID_ListsAllModulesForSystemAndTheUsersOtherwise()
        {
            Catalog.Sql("INSERT INTO GroupRightAdd (GroupID, ModuleID, Post) VALUES ('GG_G', 'PosVIP', 1)");
            Catalog.Sql("INSERT INTO RightAdd (UserNo, ModuleID, ReadRec) VALUES ('GG_U', 'PosVIP', 1), ('GG_U', 'VipGrade', 0)");

            DataTable system = RightGroupBusiness.SelectGroupRightByGroupID("system", "GG_G").Tables["GroupRightAdd"];
            // For system the modules come before the folders, and the group's stored Post is
            // joined on.
            Assert.Equal(new[] { "Abase", "PosVIP", "VipGrade", "_Base", "_Reports" }, Column(system, "ModuleID").Take(5));
            Assert.Equal(true, Module(system, "PosVIP")["Post"]);

            string[] user = Column(RightGroupBusiness.SelectGroupRightByGroupID("GG_U", "GG_G").Tables[0], "ModuleID");
            // A user gets only the modules whose right is set, so VipGrade with ReadRec 0 drops
            // out, along with every folder including _EmptyReports.
            Assert.Equal(new[] { "PosVIP", "_Base", "_Reports", "_EmptyReports" }, user);
        }

        [Fact]
        public void Save_WritesTheGroupRecomputesMembersAndCleansReportFields()
        {
            Catalog.Sql("INSERT INTO GroupRight (GroupID, GroupName) VALUES ('SG_H', 'other')");
            Catalog.Sql("INSERT INTO GroupRightAdd (GroupID, ModuleID, AddNew, Modify, DeleteRec, ReadRec, Post, AddIn) VALUES ('SG_H', 'VipGrade', 0, 0, 0, 1, 0, 0), ('SG_H', 'Abase', 0, 1, 0, 0, 0, 0)");
            // SG_U1 belongs to both SG_G and SG_H; SG_U2 belongs only to SG_G.
            Catalog.Sql("INSERT INTO RightGroup (UserNo, GroupID) VALUES ('SG_U1', 'SG_G'), ('SG_U1', 'SG_H'), ('SG_U2', 'SG_G')");
            Catalog.Sql("INSERT INTO RightAdd (UserNo, ModuleID, AddNew) VALUES ('SG_U1', 'Abase', 1), ('SG_U2', 'Kept', 1)");
            Catalog.Sql("INSERT INTO ReportScheme (SchemeID, ModuleID, UserNo) VALUES ('SG_S1', 'GoodsOutput1', 'SG_U1'), ('SG_S2', 'GoodsOutput2', 'SG_X'), ('SG_S3', 'SaleOutput', 'SG_U2')");
            Catalog.Sql("INSERT INTO ReportSchemeField (SchemeID, FieldID, IsMust) VALUES ('SG_S1', 'Year', 0), ('SG_S1', 'Brand', 0), ('SG_S1', 'Supply_No', 1), " +
                        "('SG_S2', 'Year', 0), ('SG_S3', 'Year', 0)");

            DataSet header = RightGroupBusiness.SelectByGroupID("SG_G");
            // SG_G has no header yet, so the row is added here; the GroupID it carries is not
            // used, since the name is read back below under SG_G.
            AddRow(header.Tables[0], "GroupID", "ignored", "GroupName", "Saved group");
            DataSet rights = RightGroupBusiness.SelectRightAddByGroupID("SG_G", "EIP");
            DataTable table = rights.Tables[0];
            Module(table, "Abase")["ReadRec"] = true;
            // A second Abase row carrying Post; the saved group ends with one Abase row that has
            // both ReadRec and Post.
            AddRow(table, "ModuleID", "Abase", "Post", true);
            AddRow(table, "ModuleID", "Agoods_Year", "ReadRec", false);
            // The Agoods_ rows with ReadRec false drive the report field cleanup checked at the
            // end.
            AddRow(table, "ModuleID", "Agoods_Supply_No", "ReadRec", false);

            RightGroupBusiness.Save(header, rights, "SG_G");

            Assert.Equal("Saved group", RightGroupBusiness.SelectByGroupID("SG_G").Tables[0].Rows[0]["GroupName"]);
            DataTable saved = Catalog.Table("SELECT * FROM GroupRightAdd WHERE GroupID = 'SG_G' AND ModuleID = 'Abase'");
            Assert.Equal(new object[] { false, true, true }, new[] { saved.Rows[0]["AddNew"], saved.Rows[0]["ReadRec"], saved.Rows[0]["Post"] });

            DataTable u1 = Catalog.Table("SELECT * FROM RightAdd WHERE UserNo = 'SG_U1' AND ModuleID IN ('Abase', 'VipGrade') ORDER BY ModuleID");
            // SG_U1's earlier AddNew on Abase is replaced: Modify comes from SG_H, and ReadRec and
            // Post come from SG_G.
            Assert.Equal(new object[] { false, true, true, true }, new[] { u1.Rows[0]["AddNew"], u1.Rows[0]["Modify"], u1.Rows[0]["ReadRec"], u1.Rows[0]["Post"] });
            Assert.Equal(true, u1.Rows[1]["ReadRec"]);
            Assert.Equal(true, Catalog.Table("SELECT * FROM RightAdd WHERE UserNo = 'SG_U2' AND ModuleID = 'Abase'").Rows[0]["ReadRec"]);
            // SG_U2's Kept row, which no group covers, survives the recomputation.
            Assert.Equal(1, Convert.ToInt32(Catalog.Scalar("SELECT COUNT(*) FROM RightAdd WHERE UserNo = 'SG_U2' AND ModuleID = 'Kept'")));

            DataTable fields = Catalog.Table("SELECT SchemeID + ':' + FieldID AS Field FROM ReportSchemeField WHERE SchemeID LIKE 'SG%' ORDER BY SchemeID, FieldID");
            // Only SG_S1:Year is removed: Supply_No survives because IsMust is 1, SG_S2 belongs to
            // a non-member, and SG_S3 is not a goods report.
            Assert.Equal(new[] { "SG_S1:Brand", "SG_S1:Supply_No", "SG_S2:Year", "SG_S3:Year" }, Column(fields, "Field"));
        }

        [Fact]
        public void Delete_RemovesTheHeaderAndRightsAndLeavesMembers()
        {
            Catalog.Sql("INSERT INTO GroupRight (GroupID, GroupName) VALUES ('GD_G', 'g')");
            Catalog.Sql("INSERT INTO GroupRightAdd (GroupID, ModuleID, ReadRec) VALUES ('GD_G', 'Abase', 1)");
            Catalog.Sql("INSERT INTO RightGroup (UserNo, GroupID) VALUES ('GD_U', 'GD_G')");

            RightGroupBusiness.Delete("GD_G");

            Assert.False(RightGroupBusiness.Exists("GD_G"));
            Assert.Equal(0, Convert.ToInt32(Catalog.Scalar("SELECT COUNT(*) FROM GroupRightAdd WHERE GroupID = 'GD_G'")));
            // Membership rows are left behind, so IsContainsUser still answers true for the
            // deleted group.
            Assert.True(RightGroupBusiness.IsContainsUser("GD_G"));
        }
    }
}
