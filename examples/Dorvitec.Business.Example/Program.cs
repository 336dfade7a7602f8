/*
 * Creates the schema on first run, then drives the business layer end to end. It saves a
 * permission group with two module rights, then saves a user linked to that group, a warehouse and
 * a customer. It changes the password, logs in with the new one and prints what was stored. Each
 * save starts from a DataSet read by key and adds a row only where none came back, so a rerun
 * edits the stored rows.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Dorvitec.Business;
using Dorvitec.DB;

// A permission group, a user in it, a password change, a login, and the user's rights.
class Program
{
    static void Main()
    {
        if (!Generic.ExistsTable("Right"))
        {
            string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
            // Multiline makes ^ and $ match at each line, so only a line holding GO alone splits
            // the script. Each piece then runs as a command of its own, since a CREATE PROCEDURE
            // must start its batch.
            foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline))
            {
                if (batch.Trim().Length == 0) continue;
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = batch;
                cs.CommandType = CommandType.Text;
                new DataAccess().ExecuteNonQuery(cs);
            }
        }

        DataSet group = RightGroupBusiness.SelectByGroupID("SALES");
        if (group.Tables[0].Rows.Count == 0) group.Tables[0].Rows.Add(group.Tables[0].NewRow());
        group.Tables[0].Rows[0]["GroupName"] = "Sales";
        DataSet modules = RightGroupBusiness.SelectRightAddByGroupID("SALES", "EIP");
        AddModule(modules.Tables[0], "Orders", true, true);
        AddModule(modules.Tables[0], "Customers", false, true);
        RightGroupBusiness.Save(group, modules, "SALES");

        DataSet user = RightBusiness.SelectByUserNo("ALICE");
        if (user.Tables["Right"].Rows.Count == 0) user.Tables["Right"].Rows.Add(user.Tables["Right"].NewRow());
        DataRow alice = user.Tables["Right"].Rows[0];
        alice["UserNo"] = "ALICE";
        alice["UserName"] = "Alice";
        alice["Password"] = "secret";
        // Link rows are added only for a new user. Rows.Add with values fills columns in order, so
        // these tables must list the user column first.
        if (user.Tables["RightGroup"].Rows.Count == 0)
        {
            user.Tables["RightGroup"].Rows.Add("ALICE", "SALES");
            user.Tables["RightWare"].Rows.Add("ALICE", "WH01");
            user.Tables["RightCust"].Rows.Add("ALICE", "C001");
        }
        RightBusiness.Save(user, "ALICE");

        RightBusiness.ChangePassword("ALICE", "secret", "secret2");
        // GetRightInfo is handed the password already encrypted with EncryptEx, not the plain
        // text.
        Torvoza.Eip.Entity.RightInfo login = RightBusiness.GetRightInfo("ALICE", Generic.EncryptEx("secret2", "PASSWORD_ENCRYPTION_KEY"));
        Console.WriteLine("Logged in: {0} ({1})", login.UserNo, login.UserName);

        Console.WriteLine("Module rights:");
        foreach (DataRow row in RightBusiness.SelectAllRightAddByUserNo("ALICE", "EIP").Tables["RightAdd"].Rows)
            Console.WriteLine("  {0}: add={1} read={2}", row["ModuleID"], row["AddNew"], row["ReadRec"]);

        DataSet rights = RightBusiness.SelectByUserNo("ALICE");
        Console.WriteLine("Groups: {0}", rights.Tables["RightGroup"].Rows[0]["GroupName"]);
        Console.WriteLine("Warehouses: {0}", rights.Tables["RightWare"].Rows[0]["Warehouse_No"]);
        Console.WriteLine("Customers: {0}", rights.Tables["RightCust"].Rows[0]["Customer_ID"]);
    }

    static void AddModule(DataTable table, string moduleId, bool addNew, bool readRec)
    {
        DataRow row = table.NewRow();
        row["ModuleID"] = moduleId;
        row["AddNew"] = addNew;
        row["ReadRec"] = readRec;
        table.Rows.Add(row);
    }
}
