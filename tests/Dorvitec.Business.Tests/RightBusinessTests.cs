/*
 * Checks user-level RightBusiness operations: existence, filtered search scoped by organisation,
 * the multi-table read of one user, channel and organisation lookups, save, password change and
 * login lookup. Each test writes rows with Catalog.Sql and then checks them through RightBusiness
 * and also directly through Catalog.Table or Catalog.Scalar, so both the method result and the
 * stored state are covered. Stored passwords are compared as Generic.EncryptEx output under
 * PasswordKey. Every user number carries a per-test prefix so that searches with LIKE-style values
 * stay inside one test.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using static Dorvitec.Business.Tests.TestData;

namespace Dorvitec.Business.Tests
{
    public class RightBusinessTests
    {
        public RightBusinessTests() { Catalog.Ensure(); }

        [Fact]
        public void Exists_AnswersForAUserAndAMissingOne()
        {
            Catalog.Sql("INSERT INTO [Right] (UserNo, UserName) VALUES ('EX_U', 'Ex')");
            // A user counts as existing as soon as it has a Right row, even with only UserNo and
            // UserName filled in.
            Assert.True(RightBusiness.Exists("EX_U"));
            Assert.False(RightBusiness.Exists("EX_None"));
        }

        [Fact]
        public void Find_AppliesConditionsAndTheOrganisationScope()
        {
            // Organization returns the new row's Guid; child is then re-parented under root, which
            // puts FD_B below FD_A's organisation and FD_C in an unrelated one.
            Guid root = Organization("FD root", null, 0), child = Organization("FD child", null, 1), other = Organization("FD other", null, 0);
            Catalog.Sql("UPDATE RightOrganization SET ParentID = @p0 WHERE ID = @p1", root, child);
            Catalog.Sql("INSERT INTO [Right] (UserNo, UserName, isAdmin, OrganizationID) VALUES ('FD_A', 'Alice', 1, @p0), ('FD_B', 'Bob', 0, @p1), ('FD_C', 'Carol', 0, @p2)", root, child, other);
            // FD_B and FD_C belong to different groups, so the rightgroup filter below must accept
            // several groups at once.
            Catalog.Sql("INSERT INTO RightGroup (UserNo, GroupID) VALUES ('FD_B', 'FD_G1'), ('FD_C', 'FD_G2')");

            // The conditions are read only beside a __UserNo row.
            Assert.Equal(new[] { "FD_A", "FD_B", "FD_C" }, Column(RightBusiness.Find(Conditions("__UserNo", "SYSTEM", "userno", "FD_")).Tables["Right"], "UserNo"));
            // Condition keys are matched whatever their case, as userno, isadmin, USERNAME and
            // rightgroup all show; isadmin 1 keeps only FD_A.
            Assert.Equal(new[] { "FD_A" }, Column(RightBusiness.Find(Conditions("__UserNo", "SYSTEM", "userno", "FD_", "isadmin", "1")).Tables[0], "UserNo"));
            // The name condition bo matches FD_B's stored name only through a case-insensitive
            // partial match.
            Assert.Equal(new[] { "FD_B" }, Column(RightBusiness.Find(Conditions("__UserNo", "SYSTEM", "USERNAME", "bo")).Tables[0], "UserNo"));
            // rightgroup takes a comma-separated list of group IDs and returns the members of any
            // of them.
            Assert.Equal(new[] { "FD_B", "FD_C" }, Column(RightBusiness.Find(Conditions("__UserNo", "SYSTEM", "rightgroup", "FD_G1,FD_G2")).Tables[0], "UserNo"));
            // Without IsRightControl, a caller other than SYSTEM still sees all three users.
            Assert.Equal(3, RightBusiness.Find(Conditions("__UserNo", "FD_A", "userno", "FD_")).Tables[0].Rows.Count);

            Catalog.WithOption("IsRightControl", () =>
            {
                // Under IsRightControl, FD_A sees its own organisation and the child organisation
                // below it, but not FD_C in the unrelated one.
                Assert.Equal(new[] { "FD_A", "FD_B" }, Column(RightBusiness.Find(Conditions("__UserNo", "FD_A", "userno", "FD_")).Tables[0], "UserNo"));
                // FD_B's organisation has nothing below it, so FD_B sees only itself.
                Assert.Equal(new[] { "FD_B" }, Column(RightBusiness.Find(Conditions("__UserNo", "FD_B", "userno", "FD_")).Tables[0], "UserNo"));
                // SYSTEM stays unrestricted even with the option on.
                Assert.Equal(3, RightBusiness.Find(Conditions("__UserNo", "SYSTEM", "userno", "FD_")).Tables[0].Rows.Count);
            });
        }

        [Fact]
        public void SelectByUserNo_NamesItsTablesInTheOrderOfTheBatch()
        {
            // tables and columns are parallel arrays: each index pairs a per-user table with the
            // column the loop fills; RightWare and RightWareEdit both use Warehouse_No.
            string[] tables = { "RightGroup", "RightCompany", "RightBrand", "RightWare", "RightCust", "RightSupply", "RightMaterial_Type", "RightStore",
                                "RightWareEdit", "RightCustEdit", "RightRepOffice", "RightChannelGroup", "RightCostAccount", "RightCostAccountEdit" };
            string[] columns = { "GroupID", "Company_ID", "Brand", "Warehouse_No", "Customer_ID", "Supply_No", "Material_Type", "Store_ID",
                                 "Warehouse_No", "Customer_ID", "RepOffice_ID", "GroupID", "CostAccountNo", "CostAccountNo" };
            Catalog.Sql("INSERT INTO [Right] (UserNo, UserName) VALUES ('SB_U', 'Sb')");
            // The group ID equals the value that the loop stores in RightGroup.GroupID, so the
            // user's group row points at an existing header.
            Catalog.Sql("INSERT INTO GroupRight (GroupID, GroupName) VALUES ('RightGroup', 'Sb group')");
            for (int i = 0; i < tables.Length; i++)
                Catalog.Sql("INSERT INTO " + tables[i] + " (UserNo, " + columns[i] + ") VALUES ('SB_U', @p0)", tables[i]);

            DataSet ds = RightBusiness.SelectByUserNo("SB_U");

            // Right comes first, followed by the fourteen tables in exactly the array order.
            Assert.Equal(new[] { "Right" }.Concat(tables), ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal("Sb", ds.Tables["Right"].Rows[0]["UserName"]);
            for (int i = 0; i < tables.Length; i++)
                Assert.Equal(tables[i], ds.Tables[tables[i]].Rows[0][columns[i]]);
        }

        [Fact]
        public void ChannelAndOrganisationOfAUser()
        {
            Guid org = Organization("CO org", null, 0);
            Catalog.Sql("INSERT INTO Customer (Customer_ID, Abbrev, Customer_Na) VALUES ('CO_CH', 'Channel', 'Channel Co')");
            // ChannelID is stored with a trailing space; the lookups below still find the Customer
            // row, and GetChannelByUserNo returns the ID trimmed.
            Catalog.Sql("INSERT INTO [Right] (UserNo, ChannelID, OrganizationID) VALUES ('CO_U', 'CO_CH ', @p0)", org);

            Assert.Equal("Channel", RightBusiness.GetChannelInfoByUserNo("CO_U").Tables["ChannelInfo"].Rows[0]["Abbrev"]);
            Assert.Equal("CO_CH", RightBusiness.GetChannelByUserNo("CO_U"));
            // An unknown user gets an empty string, not null.
            Assert.Equal("", RightBusiness.GetChannelByUserNo("CO_None"));
            Assert.Equal(org, new Guid(RightBusiness.GetOrganizationByUserNo("CO_U")));
            // An unknown user still yields a string that parses as a Guid, just not the
            // organisation's Guid.
            Assert.NotEqual(org, new Guid(RightBusiness.GetOrganizationByUserNo("CO_None")));
        }

        [Fact]
        public void Save_WritesTheUserGroupsModuleRightsAndDataRights()
        {
            Catalog.Sql("INSERT INTO GroupRight (GroupID, GroupName) VALUES ('SV_G1', 'g1'), ('SV_G2', 'g2')");
            // G1 grants AddNew on SV_A; G2 grants ReadRec on SV_A and Post on SV_B.
            Catalog.Sql("INSERT INTO GroupRightAdd (GroupID, ModuleID, AddNew, Modify, DeleteRec, ReadRec, Post, AddIn) VALUES " +
                        "('SV_G1', 'SV_A', 1, 0, 0, 0, 0, 0), ('SV_G2', 'SV_A', 0, 0, 0, 1, 0, 0), ('SV_G2', 'SV_B', 0, 0, 0, 0, 1, 0)");
            // NewUser builds the DataSet that Save expects; the password's surrounding spaces are
            // trimmed before encryption, as the Password assert shows.
            DataSet ds = NewUser("SV_U", "Password", " secret ", "isAdmin", true, "LockDate", new DateTime(2026, 1, 2));
            AddRow(ds.Tables["RightGroup"], "UserNo", "SV_U", "GroupID", "SV_G1");
            AddRow(ds.Tables["RightGroup"], "UserNo", "SV_U", "GroupID", "SV_G2");
            AddRow(ds.Tables["RightCompany"], "UserNo", "SV_U", "Company_ID", "CO1");
            // The warehouse number is padded with spaces and is read back below as W1.
            AddRow(ds.Tables["RightWare"], "UserNo", "SV_U", "Warehouse_No", " W1 ");
            AddRow(ds.Tables["RightCust"], "UserNo", "SV_U", "Customer_ID", "K1");
            AddRow(ds.Tables["RightCostAccount"], "UserNo", "SV_U", "CostAccountNo", "A1");

            RightBusiness.Save(ds, "SV_U");

            DataRow user = RightBusiness.SelectByUserNo("SV_U").Tables["Right"].Rows[0];
            Assert.Equal(Generic.EncryptEx("secret", PasswordKey), user["Password"]);
            Assert.Equal(true, user["isAdmin"]);
            Assert.Equal(new DateTime(2026, 1, 2), user["LockDate"]);
            Assert.Equal(new[] { "SV_G1", "SV_G2" }, Column(Catalog.Table("SELECT GroupID FROM RightGroup WHERE UserNo = 'SV_U' ORDER BY GroupID"), "GroupID"));
            // No RightAdd row was added directly; Save derives them from the groups, so SV_A
            // combines G1's AddNew with G2's ReadRec, and SV_B receives G2's Post.
            DataTable rights = Catalog.Table("SELECT * FROM RightAdd WHERE UserNo = 'SV_U' ORDER BY ModuleID");
            Assert.Equal(new[] { "SV_A", "SV_B" }, Column(rights, "ModuleID"));
            Assert.Equal(new object[] { true, false, true, false }, new[] { rights.Rows[0]["AddNew"], rights.Rows[0]["Modify"], rights.Rows[0]["ReadRec"], rights.Rows[0]["Post"] });
            Assert.Equal(true, rights.Rows[1]["Post"]);
            Assert.Equal("W1", Catalog.Scalar("SELECT Warehouse_No FROM RightWare WHERE UserNo = 'SV_U'"));
            Assert.Equal("CO1", Catalog.Scalar("SELECT Company_ID FROM RightCompany WHERE UserNo = 'SV_U'"));
            Assert.Equal("K1", Catalog.Scalar("SELECT Customer_ID FROM RightCust WHERE UserNo = 'SV_U'"));
            Assert.Equal("A1", Catalog.Scalar("SELECT CostAccountNo FROM RightCostAccount WHERE UserNo = 'SV_U'"));
        }

        [Fact]
        public void Save_WithChannelGroupsTakesTheDataRightsOfTheGroups()
        {
            Catalog.Sql("INSERT INTO ChannelGroup (GroupID, GroupName) VALUES ('SC_CG', 'cg')");
            Catalog.Sql("INSERT INTO ChannelGroupCompany (GroupID, Company_ID) VALUES ('SC_CG', 'CGC')");
            Catalog.Sql("INSERT INTO ChannelGroupWare (GroupID, Warehouse_No) VALUES ('SC_CG', 'CGW')");
            Catalog.Sql("INSERT INTO ChannelGroupCustEdit (GroupID, Customer_ID) VALUES ('SC_CG', 'CGK')");
            Catalog.Sql("INSERT INTO ChannelGroupCostAccount (GroupID, CostAccountNo) VALUES ('SC_CG', 'CGA')");
            DataSet ds = NewUser("SC_U");
            // OWN is the user's own company right; after the save only the channel group's CGC
            // remains, so the group's data rights replace the user's.
            AddRow(ds.Tables["RightCompany"], "UserNo", "SC_U", "Company_ID", "OWN");
            AddRow(ds.Tables["RightChannelGroup"], "UserNo", "SC_U", "GroupID", "SC_CG");

            RightBusiness.Save(ds, "SC_U");

            DataSet saved = RightBusiness.SelectByUserNo("SC_U");
            Assert.Equal(new[] { "SC_CG" }, Column(saved.Tables["RightChannelGroup"], "GroupID"));
            Assert.Equal(new[] { "CGC" }, Column(saved.Tables["RightCompany"], "Company_ID"));
            Assert.Equal(new[] { "CGW" }, Column(saved.Tables["RightWare"], "Warehouse_No"));
            // The group's ChannelGroupCustEdit row lands in RightCustEdit.
            Assert.Equal(new[] { "CGK" }, Column(saved.Tables["RightCustEdit"], "Customer_ID"));
            Assert.Equal(new[] { "CGA" }, Column(saved.Tables["RightCostAccount"], "CostAccountNo"));
        }

        [Fact]
        public void Save_RollsEverythingBackWhenAStatementFails()
        {
            DataSet ds = NewUser("SR_U");
            AddRow(ds.Tables["RightCompany"], "UserNo", "SR_U", "Company_ID", "CO1");
            // A first save stores a user with one company right, which the failing save below must
            // leave intact.
            RightBusiness.Save(ds, "SR_U");

            DataSet changed = RightBusiness.SelectByUserNo("SR_U");
            changed.Tables["Right"].Rows[0]["UserName"] = "changed";
            changed.Tables["Right"].Rows[0]["Password"] = "pw";
            changed.Tables["RightCompany"].Rows.Clear();
            // Removing Supply_No from RightSupply makes one of Save's statements fail after the
            // edits to the name, the password and the companies are already part of the same call.
            changed.Tables["RightSupply"].Columns.Remove("Supply_No");
            Assert.ThrowsAny<Exception>(() => RightBusiness.Save(changed, "SR_U"));

            DataSet kept = RightBusiness.SelectByUserNo("SR_U");
            // The name that NewUser gave and the company row both survive, so the whole save is
            // undone together.
            Assert.Equal("Name SR_U", kept.Tables["Right"].Rows[0]["UserName"]);
            Assert.Equal(new[] { "CO1" }, Column(kept.Tables["RightCompany"], "Company_ID"));
        }

        [Fact]
        public void ChangePassword_ChecksTheOldOneAndKeepsTwoHistoryRows()
        {
            // A user whose stored password is the encrypted form of old.
            RightBusiness.Save(NewUser("CP_U", "Password", "old"), "CP_U");

            // Assert.Throws requires exactly Exception, not a subclass; the messages differ for a
            // wrong old password and for an unknown user.
            Assert.Equal("旧密码不正确", Assert.Throws<Exception>(() => RightBusiness.ChangePassword("CP_U", "wrong", "new")).Message);
            Assert.Equal("用户名不存在", Assert.Throws<Exception>(() => RightBusiness.ChangePassword("CP_None", "old", "new")).Message);

            // After three changes, only the last two passwords remain in the history, ordered by
            // BuildDate, so old and new1 have been dropped.
            RightBusiness.ChangePassword("CP_U", "old", "new1");
            RightBusiness.ChangePassword("CP_U", "new1", "new2");
            RightBusiness.ChangePassword("CP_U", "new2", "new3");

            Assert.Equal(Generic.EncryptEx("new3", PasswordKey), Catalog.Scalar("SELECT Password FROM [Right] WHERE UserNo = 'CP_U'"));
            DataTable history = Catalog.Table("SELECT Password FROM PasswordHistory WHERE UserNo = 'CP_U' ORDER BY BuildDate");
            Assert.Equal(new[] { Generic.EncryptEx("new2", PasswordKey), Generic.EncryptEx("new3", PasswordKey) }, Column(history, "Password"));
        }

        [Fact]
        public void GetRightInfo_ReturnsTheLoginRecordForTheStoredPassword()
        {
            Guid org = Organization("GI org", null, 0);
            // NewUser without a Password argument leaves a stored password that matches the
            // encrypted pw used below.
            RightBusiness.Save(NewUser("GI_U", "OrganizationID", org, "isAdmin", true, "Lock", true, "LockDate", new DateTime(2026, 3, 4)), "GI_U");

            // GetRightInfo compares the password in its encrypted form against the stored value.
            Torvoza.Eip.Entity.RightInfo info = RightBusiness.GetRightInfo("GI_U", Generic.EncryptEx("pw", PasswordKey));

            Assert.Equal("GI_U", info.UserNo);
            Assert.Equal("Name GI_U", info.UserName);
            Assert.Equal(org, new Guid(info.OrganizationID));
            Assert.Equal("GI org", info.Organization);
            Assert.True(info.IsAdmin);
            // ShutOut reads false while Lock reads true, so the two flags are independent.
            Assert.False(info.ShutOut);
            Assert.True(info.Lock);
            Assert.Equal(new DateTime(2026, 3, 4), info.LockDate);
            // The clear-text password does not match the stored encrypted value, so the call
            // returns null.
            Assert.Null(RightBusiness.GetRightInfo("GI_U", "pw"));
            Assert.Null(RightBusiness.GetRightInfo("GI_None", Generic.EncryptEx("pw", PasswordKey)));
        }
    }
}
