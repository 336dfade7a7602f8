/*
 * Exercises ChannelGroupBusiness against the shared catalog: lookups, Find with and without rights
 * control, reading a group with its lists, saving, rollback and delete. Each test uses its own key
 * prefix (CE_, CF_, CS_, CV_, CR_, CN_, CD_) so that rows left by other tests stay out of its
 * queries. Group seeds a group together with one row in each of the twelve list tables. The save
 * tests use SelectByGroupID both to build the DataSet they change and to check the result.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using static Dorvitec.Business.Tests.TestData;

namespace Dorvitec.Business.Tests
{
    public class ChannelGroupBusinessTests
    {
        /// <summary>
        /// Lists and Columns are parallel: Columns[i] is the key column of Lists[i], so
        /// ChannelGroupWareEdit at index 7 uses Warehouse_No. Their order is also the table order
        /// that SelectByGroupID is expected to return after ChannelGroup.
        /// </summary>
        private static readonly string[] Lists = { "ChannelGroupCompany", "ChannelGroupBrand", "ChannelGroupWare", "ChannelGroupCust", "ChannelGroupSupply",
            "ChannelGroupMaterial_Type", "ChannelGroupStore", "ChannelGroupWareEdit", "ChannelGroupCustEdit", "ChannelGroupRepOffice",
            "ChannelGroupCostAccount", "ChannelGroupCostAccountEdit" };
        private static readonly string[] Columns = { "Company_ID", "Brand", "Warehouse_No", "Customer_ID", "Supply_No", "Material_Type", "Store_ID",
            "Warehouse_No", "Customer_ID", "RepOffice_ID", "CostAccountNo", "CostAccountNo" };

        public ChannelGroupBusinessTests() { Catalog.Ensure(); }

        private static void Group(string groupId)
        {
            Catalog.Sql("INSERT INTO ChannelGroup (GroupID, GroupName) VALUES (@p0, @p0)", groupId);
            // Each list gets groupId + "_" + table name, e.g. CS_G_ChannelGroupBrand in Brand, so
            // every seeded value is unique per group and table.
            for (int i = 0; i < Lists.Length; i++)
                Catalog.Sql("INSERT INTO " + Lists[i] + " (GroupID, " + Columns[i] + ") VALUES (@p0, @p1)", groupId, groupId + "_" + Lists[i]);
        }

        [Fact]
        public void ExistsIsContainsUserAndSelectUsersByGroupID()
        {
            // CE_Empty has no member rows, so it separates IsContainsUser from Exists.
            Catalog.Sql("INSERT INTO ChannelGroup (GroupID, GroupName) VALUES ('CE_G', 'g'), ('CE_Empty', 'e')");
            Catalog.Sql("INSERT INTO [Right] (UserNo, UserName) VALUES ('CE_U', 'Known')");
            Catalog.Sql("INSERT INTO RightChannelGroup (UserNo, GroupID) VALUES ('CE_U', 'CE_G')");

            Assert.True(ChannelGroupBusiness.Exists("CE_G"));
            Assert.False(ChannelGroupBusiness.Exists("CE_None"));
            Assert.True(ChannelGroupBusiness.IsContainsUser("CE_G"));
            Assert.False(ChannelGroupBusiness.IsContainsUser("CE_Empty"));
            DataTable users = ChannelGroupBusiness.SelectUsersByGroupID("CE_G").Tables["RightChannelGroupUsers"];
            Assert.Equal(new object[] { "CE_U", "Known" }, new[] { users.Rows[0]["UserNo"], users.Rows[0]["UserName"] });
            // An unknown group still gives a table, only with no rows.
            Assert.Empty(ChannelGroupBusiness.SelectUsersByGroupID("CE_None").Tables[0].Rows);
        }

        [Fact]
        public void Find_MatchesAnywhereAndKeepsToTheCallersOrganisation()
        {
            Guid mine = Organization("CF mine", null, 0), other = Organization("CF other", null, 0), below = Organization("CF below", mine, 1);
            Catalog.Sql("INSERT INTO ChannelGroup (GroupID, GroupName, OrganizationID) VALUES ('CF_A1', 'North', @p0), ('CF_B1', 'South', @p1), ('CF_A2', 'Nord', @p2)", mine, other, below);
            Catalog.Sql("INSERT INTO [Right] (UserNo, OrganizationID) VALUES ('CF_U', @p0)", mine);

            // "F_" sits in the middle of each ID, so this shows that matching works anywhere in
            // the value; the condition key is also lower case.
            Assert.Equal(new[] { "CF_A1", "CF_B1", "CF_A2" }, Column(ChannelGroupBusiness.Find(Conditions("groupid", "F_")).Tables["ChannelGroup"], "GroupID"));
            // Only South contains "out", so the name condition is matched after trimming and
            // without regard to case, and it is combined with the ID condition.
            Assert.Equal(new[] { "CF_B1" }, Column(ChannelGroupBusiness.Find(Conditions("groupid", "CF_", "GroupName", " OUT ")).Tables[0], "GroupID"));
            Catalog.WithOption("IsRightControl", () =>
            {
                // With rights control on, CF_U, whose organisation is mine, sees the groups of
                // mine and of below but not CF_B1, while SYSTEM sees all three.
                Assert.Equal(new[] { "CF_A1", "CF_A2" }, Column(ChannelGroupBusiness.Find(Conditions("__UserNo", "CF_U", "groupid", "CF_")).Tables[0], "GroupID"));
                Assert.Equal(3, ChannelGroupBusiness.Find(Conditions("__UserNo", "SYSTEM", "groupid", "CF_")).Tables[0].Rows.Count);
            });
        }

        [Fact]
        public void SelectByGroupID_ReturnsTheGroupAndItsTwelveListsInOrder()
        {
            Group("CS_G");

            DataSet ds = ChannelGroupBusiness.SelectByGroupID("CS_G");

            Assert.Equal(new[] { "ChannelGroup" }.Concat(Lists), ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal("CS_G", ds.Tables["ChannelGroup"].Rows[0]["GroupName"]);
            for (int i = 0; i < Lists.Length; i++)
                Assert.Equal("CS_G_" + Lists[i], ds.Tables[Lists[i]].Rows[0][Columns[i]]);
        }

        [Fact]
        public void Save_RewritesTheListsAndRefreshesTheMembersRights()
        {
            Group("CV_Other");
            Catalog.Sql("INSERT INTO ChannelGroup (GroupID, GroupName) VALUES ('CV_G', 'old name')");
            Catalog.Sql("INSERT INTO ChannelGroupCompany (GroupID, Company_ID) VALUES ('CV_G', 'OLD')");
            // CV_U2 also belongs to CV_Other, so after the save its rights must hold the values of
            // both groups, while the STALE row of CV_U1 must disappear.
            Catalog.Sql("INSERT INTO RightChannelGroup (UserNo, GroupID) VALUES ('CV_U1', 'CV_G'), ('CV_U2', 'CV_G'), ('CV_U2', 'CV_Other')");
            Catalog.Sql("INSERT INTO RightCompany (UserNo, Company_ID) VALUES ('CV_U1', 'STALE')");

            DataSet ds = ChannelGroupBusiness.SelectByGroupID("CV_G");
            ds.Tables["ChannelGroup"].Rows[0]["GroupName"] = "new name";
            ds.Tables["ChannelGroupCompany"].Rows[0].Delete();
            AddRow(ds.Tables["ChannelGroupCompany"], "GroupID", "CV_G", "Company_ID", "CO1");
            AddRow(ds.Tables["ChannelGroupWare"], "GroupID", "CV_G", "Warehouse_No", "W1");
            AddRow(ds.Tables["ChannelGroupCust"], "GroupID", "CV_G", "Customer_ID", "K1");
            AddRow(ds.Tables["ChannelGroupCostAccount"], "GroupID", "CV_G", "CostAccountNo", "A1");

            ChannelGroupBusiness.Save(ds, "CV_G");

            DataSet saved = ChannelGroupBusiness.SelectByGroupID("CV_G");
            Assert.Equal("new name", saved.Tables["ChannelGroup"].Rows[0]["GroupName"]);
            Assert.Equal(new[] { "CO1" }, Column(saved.Tables["ChannelGroupCompany"], "Company_ID"));
            DataSet u1 = RightBusiness.SelectByUserNo("CV_U1");
            // Only CO1 remains: the STALE right and the deleted OLD list row are both gone, so the
            // member's rights are rebuilt from the saved lists.
            Assert.Equal(new[] { "CO1" }, Column(u1.Tables["RightCompany"], "Company_ID"));
            Assert.Equal(new[] { "W1" }, Column(u1.Tables["RightWare"], "Warehouse_No"));
            Assert.Equal(new[] { "K1" }, Column(u1.Tables["RightCust"], "Customer_ID"));
            Assert.Equal(new[] { "A1" }, Column(u1.Tables["RightCostAccount"], "CostAccountNo"));
            DataSet u2 = RightBusiness.SelectByUserNo("CV_U2");
            // Sorted first because the row order of the rights table is not part of what is
            // checked.
            Assert.Equal(new[] { "CO1", "CV_Other_ChannelGroupCompany" }, Column(u2.Tables["RightCompany"], "Company_ID").OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(new[] { "CV_Other_ChannelGroupRepOffice" }, Column(u2.Tables["RightRepOffice"], "RepOffice_ID"));
        }

        [Fact]
        public void Save_RollsEverythingBackWhenAStatementFails()
        {
            Group("CR_G");
            DataSet ds = ChannelGroupBusiness.SelectByGroupID("CR_G");
            ds.Tables["ChannelGroup"].Rows[0]["GroupName"] = "changed";
            // Dropping the key column makes saving ChannelGroupWare fail. The unchanged name and
            // company row checked below then show that nothing else was kept either.
            ds.Tables["ChannelGroupWare"].Columns.Remove("Warehouse_No");

            Assert.ThrowsAny<Exception>(() => ChannelGroupBusiness.Save(ds, "CR_G"));

            DataSet kept = ChannelGroupBusiness.SelectByGroupID("CR_G");
            Assert.Equal("CR_G", kept.Tables["ChannelGroup"].Rows[0]["GroupName"]);
            Assert.Equal(new[] { "CR_G_ChannelGroupCompany" }, Column(kept.Tables["ChannelGroupCompany"], "Company_ID"));
        }

        [Fact]
        public void Save_WithoutAHeaderRowSavesNothing()
        {
            // No ChannelGroup row exists for CN_G, so the DataSet carries no header row; the save
            // must then leave the list alone and create no group.
            Catalog.Sql("INSERT INTO ChannelGroupCompany (GroupID, Company_ID) VALUES ('CN_G', 'KEPT')");
            DataSet ds = ChannelGroupBusiness.SelectByGroupID("CN_G");
            AddRow(ds.Tables["ChannelGroupCompany"], "GroupID", "CN_G", "Company_ID", "NEW");

            ChannelGroupBusiness.Save(ds, "CN_G");

            Assert.Equal(new[] { "KEPT" }, Column(ChannelGroupBusiness.SelectByGroupID("CN_G").Tables["ChannelGroupCompany"], "Company_ID"));
            Assert.False(ChannelGroupBusiness.Exists("CN_G"));
        }

        [Fact]
        public void Delete_RemovesTheGroupAndAllItsListsAndLeavesMembers()
        {
            Group("CD_G");
            Catalog.Sql("INSERT INTO RightChannelGroup (UserNo, GroupID) VALUES ('CD_U', 'CD_G')");

            ChannelGroupBusiness.Delete("CD_G");

            Assert.False(ChannelGroupBusiness.Exists("CD_G"));
            foreach (string list in Lists)
                Assert.Equal(0, Convert.ToInt32(Catalog.Scalar("SELECT COUNT(*) FROM " + list + " WHERE GroupID = 'CD_G'")));
            // Delete keeps the RightChannelGroup rows, so the removed group still reports a
            // member.
            Assert.True(ChannelGroupBusiness.IsContainsUser("CD_G"));
        }
    }
}
