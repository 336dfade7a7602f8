/*
 * Tests RightBusiness on the shared catalog: deleting a user's rights, walking the channel tree,
 * per-user flags and column selection, customer and warehouse rights, groups, organisation trees,
 * locking and WxWorkID links. Each test keys its rows with its own prefix. Channels seeds one tree
 * that two tests read, and a guard makes sure it is inserted only once per catalog. Organization,
 * Column, NewUser and PasswordKey come from TestData.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using static Dorvitec.Business.Tests.TestData;

namespace Dorvitec.Business.Tests
{
    /// <summary>RightBusiness operations on data rights, channels and organisations.</summary>
    public class RightBusinessDataTests
    {
        public RightBusinessDataTests() { Catalog.Ensure(); }

        // Channel tree CT_P > CT_X > CT_C, and CT_Z apart.
        private static void Channels()
        {
            // Returns early when CT_P exists, because the catalog outlives each test and both
            // channel tests call this.
            if (Convert.ToInt32(Catalog.Scalar("SELECT COUNT(*) FROM Customer WHERE Customer_ID = 'CT_P'")) > 0) return;
            Catalog.Sql("INSERT INTO Company (Company_ID, Company_Abv) VALUES ('CT_CO1', 'co1'), ('CT_CO2', 'co2')");
            // CT_P uses CT_CO1, CT_X and CT_C use CT_CO2, and CT_Z, outside the tree, uses CT_CO1.
            // The warehouses sit on CT_P, CT_C and CT_Z.
            Catalog.Sql("INSERT INTO Customer (Customer_ID, Abbrev, ParentChannelID, Company_ID) VALUES " +
                        "('CT_P', 'p', NULL, 'CT_CO1'), ('CT_X', 'x', 'CT_P', 'CT_CO2'), ('CT_C', 'c', 'CT_X', 'CT_CO2'), ('CT_Z', 'z', NULL, 'CT_CO1')");
            Catalog.Sql("INSERT INTO Warehouse (Warehouse_No, Warehouse_Na, ChannelID) VALUES ('CT_WP', 'wp', 'CT_P'), ('CT_WC', 'wc', 'CT_C'), ('CT_WZ', 'wz', 'CT_Z')");
        }

        [Fact]
        public void Delete_RemovesTheUserAndAllTheUsersRights()
        {
            Catalog.Sql("INSERT INTO [Right] (UserNo) VALUES ('DL_U')");
            // Every table listed here gets a row below and must hold none for DL_U after the
            // delete.
            string[] tables = { "RightGroup", "RightAdd", "RightCompany", "RightWare", "RightWareEdit", "RightCustEdit", "RightRepOffice", "RightChannelGroup", "RightCostAccount", "RightCostAccountEdit" };
            Catalog.Sql("INSERT INTO RightGroup (UserNo, GroupID) VALUES ('DL_U', 'g')");
            Catalog.Sql("INSERT INTO RightAdd (UserNo, ModuleID) VALUES ('DL_U', 'm')");
            Catalog.Sql("INSERT INTO RightCompany (UserNo, Company_ID) VALUES ('DL_U', 'c')");
            Catalog.Sql("INSERT INTO RightWare (UserNo, Warehouse_No) VALUES ('DL_U', 'w')");
            Catalog.Sql("INSERT INTO RightWareEdit (UserNo, Warehouse_No) VALUES ('DL_U', 'w')");
            Catalog.Sql("INSERT INTO RightCustEdit (UserNo, Customer_ID) VALUES ('DL_U', 'k')");
            Catalog.Sql("INSERT INTO RightRepOffice (UserNo, RepOffice_ID) VALUES ('DL_U', 'r')");
            Catalog.Sql("INSERT INTO RightChannelGroup (UserNo, GroupID) VALUES ('DL_U', 'cg')");
            Catalog.Sql("INSERT INTO RightCostAccount (UserNo, CostAccountNo) VALUES ('DL_U', 'a')");
            Catalog.Sql("INSERT INTO RightCostAccountEdit (UserNo, CostAccountNo) VALUES ('DL_U', 'a')");

            RightBusiness.Delete("DL_U");

            Assert.False(RightBusiness.Exists("DL_U"));
            foreach (string table in tables)
                Assert.Equal(0, Convert.ToInt32(Catalog.Scalar("SELECT COUNT(*) FROM " + table + " WHERE UserNo = 'DL_U'")));
        }

        [Fact]
        public void ChannelLists_WalkTheChannelTreeOrTakeAll()
        {
            Channels();
            // CT_P gives itself and both of its descendants; the result is sorted because row
            // order is not checked. A null channel gives every customer.
            Assert.Equal(new[] { "CT_C", "CT_P", "CT_X" }, Column(RightBusiness.GetAllCustListByChannel("CT_P").Tables["CustList"], "Customer_ID").OrderBy(x => x));
            Assert.Contains("CT_Z", Column(RightBusiness.GetAllCustListByChannel(null).Tables[0], "Customer_ID"));
            // CT_X has no warehouse of its own and CT_WP hangs on its parent, so only CT_WC of the
            // child CT_C comes back. A blank channel, like null, gives all warehouses.
            Assert.Equal(new[] { "CT_WC" }, Column(RightBusiness.GetAllWareListByChannel("CT_X").Tables["WareList"], "Warehouse_No"));
            Assert.Contains("CT_WZ", Column(RightBusiness.GetAllWareListByChannel(" ").Tables[0], "Warehouse_No"));
            // One row comes back per channel in CT_X's subtree, CT_X and CT_C, both on CT_CO2, and
            // the duplicate is kept.
            Assert.Equal(new[] { "CT_CO2", "CT_CO2" }, Column(RightBusiness.GetCompanyByChannelID("CT_X").Tables[0], "Company_ID"));
            Assert.Contains("CT_CO1", Column(RightBusiness.GetCompanyByChannelID(null).Tables[0], "Company_ID"));
        }

        [Fact]
        public void IsChildUser_IsTrueBelowTheParentsChannelOnly()
        {
            Channels();
            Catalog.Sql("INSERT INTO [Right] (UserNo, ChannelID) VALUES ('IC_P', 'CT_P'), ('IC_C', 'CT_C'), ('IC_C2', 'CT_C'), ('IC_Z', 'CT_Z'), ('IC_N', NULL)");
            // The result is true only when the first user's channel lies under the second's; the
            // same channel, another tree or no channel all give false.
            Assert.True(RightBusiness.IsChildUser("IC_C", "IC_P"));
            Assert.False(RightBusiness.IsChildUser("IC_P", "IC_C"));
            Assert.False(RightBusiness.IsChildUser("IC_C", "IC_C2"));
            Assert.False(RightBusiness.IsChildUser("IC_Z", "IC_P"));
            Assert.False(RightBusiness.IsChildUser("IC_N", "IC_P"));

            // A parent channel that is its own parent: the walk still ends.
            Catalog.Sql("INSERT INTO Customer (Customer_ID, ParentChannelID) VALUES ('IC_S', 'IC_S'), ('IC_SC', 'IC_S')");
            Catalog.Sql("INSERT INTO [Right] (UserNo, ChannelID) VALUES ('IC_US', 'IC_S'), ('IC_USC', 'IC_SC')");
            // Runs on a task with a ten-second wait, so a walk that never ends fails the test
            // instead of hanging the run.
            System.Threading.Tasks.Task<bool> call = System.Threading.Tasks.Task.Run(() => RightBusiness.IsChildUser("IC_USC", "IC_US"));
            Assert.True(call.Wait(TimeSpan.FromSeconds(10)) && call.Result);
        }

        [Fact]
        public void UserFlagsAndSelectData()
        {
            Guid org = Organization("UF org", null, 0);
            // UF_A has every field set and UF_B has NULLs, so each flag is read both ways; the
            // padded Region is expected back trimmed.
            Catalog.Sql("INSERT INTO [Right] (UserNo, UserName, OverCredit, Region, OrganizationID) VALUES ('UF_A', 'A', 1, ' North ', @p0), ('UF_B', 'B', NULL, NULL, NULL)", org);
            Assert.True(RightBusiness.IsHasOverCreditPower("UF_A"));
            Assert.False(RightBusiness.IsHasOverCreditPower("UF_B"));
            Assert.Equal("North", RightBusiness.GetUserRegionRight("UF_A"));
            Assert.Equal("", RightBusiness.GetUserRegionRight("UF_B"));

            DataTable some = RightBusiness.SelectData("UF_A", "UserName, [Region]").Tables[0];
            // The named columns come back with their brackets dropped, followed by an added
            // Organization column holding the organisation's name.
            Assert.Equal(new[] { "UserName", "Region", "Organization" }, some.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("UF org", some.Rows[0]["Organization"]);
            Assert.True(RightBusiness.SelectData("UF_A", "*").Tables[0].Columns.Contains("OverCredit"));
            // A list that has no column names in it is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => RightBusiness.SelectData("UF_A", " , "));
        }

        [Fact]
        public void CustomerAndWarehouseRights_TheAllRowGrantsEveryone()
        {
            Catalog.Sql("INSERT INTO Customer (Customer_ID) VALUES ('HR_K1'), ('HR_K2')");
            Catalog.Sql("INSERT INTO Warehouse (Warehouse_No) VALUES ('HR_W1'), ('HR_W2')");
            Catalog.Sql("INSERT INTO [Right] (UserNo, UserName) VALUES ('HR_A', 'a'), ('HR_B', 'b'), ('HR_C', 'c')");
            // HR_B's 全部 row in RightCust grants every customer that exists: HR_K2 passes, but
            // HR_None, which has no Customer row, fails.
            Catalog.Sql("INSERT INTO RightCust (UserNo, Customer_ID) VALUES ('HR_A', 'HR_K1'), ('HR_B', '全部'), ('HR_C', 'HR_K2')");
            Catalog.Sql("INSERT INTO RightCustEdit (UserNo, Customer_ID) VALUES ('HR_C', 'HR_K1')");
            Catalog.Sql("INSERT INTO RightWare (UserNo, Warehouse_No) VALUES ('HR_A', 'HR_W1')");
            Catalog.Sql("INSERT INTO RightWareEdit (UserNo, Warehouse_No) VALUES ('HR_B', '全部')");

            Assert.True(RightBusiness.HasRightForCustomer("HR_A", "HR_K1", false));
            Assert.False(RightBusiness.HasRightForCustomer("HR_A", "HR_K2", false));
            Assert.True(RightBusiness.HasRightForCustomer("HR_B", "HR_K2", false));
            Assert.False(RightBusiness.HasRightForCustomer("HR_B", "HR_None", false));
            // With true the edit tables are checked, and HR_A has no row there, so a view right
            // alone is not enough.
            Assert.False(RightBusiness.HasRightForCustomer("HR_A", "HR_K1", true));
            Assert.True(RightBusiness.HasRightForWarehouse("HR_A", "HR_W1", false));
            Assert.False(RightBusiness.HasRightForWarehouse("HR_A", "HR_W1", true));
            // The 全部 row works the same way in RightWareEdit.
            Assert.True(RightBusiness.HasRightForWarehouse("HR_B", "HR_W2", true));

            // GetUserByCust takes customer IDs in a No column. HR_K1 is viewed by HR_A directly
            // and by HR_B through 全部, and only HR_C can edit it.
            DataTable cust = new DataTable();
            cust.Columns.Add("No");
            cust.Rows.Add("HR_K1");
            // Only HR_ users are compared, so users seeded by other tests that also reach HR_K1
            // cannot change the result.
            Assert.Equal(new[] { "HR_A", "HR_B" }, Column(RightBusiness.GetUserByCust(cust, false), "UserNo").Where(u => u.StartsWith("HR_")).OrderBy(u => u));
            Assert.Equal(new[] { "HR_C" }, Column(RightBusiness.GetUserByCust(cust, true), "UserNo").Where(u => u.StartsWith("HR_")));
        }

        [Fact]
        public void GetUserAllRight_FlagsTheTablesHeldWhole()
        {
            Catalog.Sql("INSERT INTO RightWare (UserNo, Warehouse_No) VALUES ('AR_U', '全部')");
            Catalog.Sql("INSERT INTO RightCust (UserNo, Customer_ID) VALUES ('AR_U', 'K1')");

            DataTable user = RightBusiness.GetUserAllRight("AR_U").Tables[0];
            // There is one row per rights table, seven here. Only RightWare is flagged, because
            // its single row is 全部, while RightCust names one customer.
            Assert.Equal(7, user.Rows.Count);
            Assert.Equal(new[] { "RightWare" }, user.Rows.Cast<DataRow>().Where(r => (bool)r["HaveAllRight"]).Select(r => (string)r["TableName"]));
            // SYSTEM holds every table whole.
            Assert.All(RightBusiness.GetUserAllRight("SYSTEM").Tables[0].Rows.Cast<DataRow>(), r => Assert.True((bool)r["HaveAllRight"]));
        }

        [Fact]
        public void GroupsOfAUser_OrAllGroups()
        {
            Catalog.Sql("INSERT INTO GroupRight (GroupID, GroupName) VALUES ('GU_G1', 'g1'), ('GU_G2', 'g2')");
            Catalog.Sql("INSERT INTO ChannelGroup (GroupID, GroupName) VALUES ('GU_C1', 'c1'), ('GU_C2', 'c2')");
            Catalog.Sql("INSERT INTO RightGroup (UserNo, GroupID) VALUES ('GU_U', 'GU_G2')");
            Catalog.Sql("INSERT INTO RightChannelGroup (UserNo, GroupID) VALUES ('GU_U', 'GU_C1')");

            Assert.Equal(new[] { "GU_G2" }, Column(RightBusiness.GetGroupRightByUserNo("GU_U").Tables[0], "GroupID"));
            // A null or empty user number gives every group instead of none.
            Assert.Contains("GU_G1", Column(RightBusiness.GetGroupRightByUserNo(null).Tables[0], "GroupID"));
            Assert.Equal(new[] { "GU_C1" }, Column(RightBusiness.GetChannelGroupByUserNo("GU_U").Tables[0], "GroupID"));
            Assert.Contains("GU_C2", Column(RightBusiness.GetChannelGroupByUserNo("").Tables[0], "GroupID"));
        }

        [Fact]
        public void GetChannelAndUserByOrganization_BuildsBothTreesOfTheOrganisation()
        {
            Guid root = Organization("OT root", null, 0);
            Guid child = Organization("OT child", root, 1);
            Catalog.Sql("INSERT INTO [Right] (UserNo, UserName, OrganizationID) VALUES ('OT_R', 'r', @p0), ('OT_K', 'k', @p1)", root, child);
            Catalog.Sql("INSERT INTO ChannelGroup (GroupID, GroupName, OrganizationID) VALUES ('OT_G', 'g', @p0), ('OT_H', 'h', @p1)", root, child);

            DataSet scoped = null;
            // IsRightControl is on only for this call and is set back to "0" afterwards, so the
            // SYSTEM call below runs without it.
            Catalog.WithOption("IsRightControl", () => scoped = RightBusiness.GetChannelAndUserByOrganization("OT_R"));
            DataTable channels = scoped.Tables["channelTable"];
            Assert.Equal(new[] { "OT_G", "OT_H" }, Column(channels, "GroupID"));
            // Channel rows are numbered from 10000 and user rows from 20000. A root row has PID 0,
            // and the child organisation's row points at the first row, e.g. OT_H gets 10001 with
            // PID 10000.
            Assert.Equal(new object[] { 10000, 0 }, new[] { channels.Rows[0]["ID"], channels.Rows[0]["PID"] });
            Assert.Equal(new object[] { 10001, 10000 }, new[] { channels.Rows[1]["ID"], channels.Rows[1]["PID"] });
            DataTable users = scoped.Tables["userTable"];
            Assert.Equal(new[] { "OT_R", "OT_K" }, Column(users, "UserNo"));
            Assert.Equal(new object[] { 20000, 0 }, new[] { users.Rows[0]["ID"], users.Rows[0]["PID"] });
            Assert.Equal(new object[] { 20001, 20000 }, new[] { users.Rows[1]["ID"], users.Rows[1]["PID"] });

            DataSet all = RightBusiness.GetChannelAndUserByOrganization("SYSTEM");
            Assert.Contains("OT_H", Column(all.Tables["channelTable"], "GroupID"));
            // SYSTEM sees the groups and users of both organisations, and numbering still starts
            // at 10000.
            Assert.Equal(10000, all.Tables["channelTable"].Rows[0]["ID"]);
            Assert.Contains("OT_K", Column(all.Tables["userTable"], "UserNo"));
        }

        [Fact]
        public void LockUser_LocksWithADateAndCleanUnlocks()
        {
            RightBusiness.Save(NewUser("LK_U"), "LK_U");
            // GetRightInfo is given the EncryptEx form of the password made with PasswordKey, not
            // the plain text.
            string password = Generic.EncryptEx("pw", PasswordKey);

            Assert.True(RightBusiness.LockUser("LK_U", new DateTime(2026, 5, 6, 7, 8, 9), "LOCK"));
            Torvoza.Eip.Entity.RightInfo locked = RightBusiness.GetRightInfo("LK_U", password);
            Assert.True(locked.Lock);
            Assert.Equal(new DateTime(2026, 5, 6, 7, 8, 9), locked.LockDate);

            // CLEAN clears the lock, and the lock date then reads back as DateTime.MinValue even
            // though a date is passed.
            RightBusiness.LockUser("LK_U", DateTime.Now, "CLEAN");
            Torvoza.Eip.Entity.RightInfo unlocked = RightBusiness.GetRightInfo("LK_U", password);
            Assert.False(unlocked.Lock);
            Assert.Equal(DateTime.MinValue, unlocked.LockDate);
        }

        [Fact]
        public void WxWorkID_IsLinkedToOneUserOnce()
        {
            Catalog.Sql("INSERT INTO [Right] (UserNo, UserName) VALUES ('WX_A', 'a'), ('WX_B', 'b')");

            // The first link returns the user's row. The same ID for another user, or an unknown
            // user, gives an empty table, and the ID still resolves to WX_A.
            Assert.Equal(new[] { "WX_A" }, Column(RightBusiness.SaveUserAndWxWorkID("WX_A", "wx-1").Tables[0], "UserNo"));
            Assert.Empty(RightBusiness.SaveUserAndWxWorkID("WX_B", "wx-1").Tables[0].Rows);
            Assert.Empty(RightBusiness.SaveUserAndWxWorkID("WX_None", "wx-2").Tables[0].Rows);
            Assert.Equal(new[] { "WX_A" }, Column(RightBusiness.GetUserByWxWorkID("wx-1").Tables[0], "UserNo"));
        }
    }
}
