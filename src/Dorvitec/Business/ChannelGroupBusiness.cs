/*
 * Reads, searches, rewrites and deletes a group record keyed by GroupID, together with its child
 * link tables for companies, brands, warehouses, customers, suppliers, rep offices, cost accounts
 * and their Edit counterparts. All SQL is built as text with parameters. Find turns ID/DATA
 * condition rows into filters and can limit results to an organization subtree when the
 * IsRightControl option is "1". SelectByGroupID returns one DataSet whose named tables include
 * every table name Save looks up, so a caller can load a group, edit it and pass the same DataSet
 * back to Save. Save and Delete each run one batch inside a transaction, and Save also passes the
 * users linked through RightChannelGroup to pn_UpdateRightFromChannelGroup.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Dorvitec.Commons;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using System.Data.Common;

namespace Dorvitec.Business
{
    /// <summary>
    /// All members are static, and each call creates its own data-access object, so no state is
    /// shared between calls.
    /// </summary>
    public class ChannelGroupBusiness
    {
        /// <summary>
        /// ´Ó¿Í»§×éÁÐ±íÅÐ¶Ï¿Í»§×éÊÇ·ñ´æÔÚ
        /// </summary>
        /// <param name="groupID">¿Í»§×é±àºÅ</param>
        /// <returns></returns>
        public static bool Exists(string groupID)
        {
            // The result stays false when the scalar comes back as DBNull, so a missing count
            // reads as "does not exist".
            bool result = false;
            StringBuilder sbSQL = new StringBuilder();
            // COUNT(1) always yields one row holding the number of ChannelGroup rows with this
            // GroupID; for example, one matching row gives 1 and the method returns true.
            sbSQL.AppendLine("SELECT  COUNT(1)");
            sbSQL.AppendLine("FROM    [ChannelGroup]");
            sbSQL.AppendLine("WHERE   GroupID = @GroupID");

            DataAccess da = new DataAccess();
            IDataParameter[] parameters = new IDataParameter[] { 
                da.AddParameter("@GroupID", DataAccess.DataType.SqlVarChar),				//»õÆ·±àºÅ
            };
            // The value is assigned to the declared parameter, so groupID never becomes part of
            // the SQL text.
            parameters[0].Value = groupID;
            DataAccess.CommandStruct csInfo = new DataAccess.CommandStruct();
            csInfo.CommandText = sbSQL.ToString();
            csInfo.CommandType = CommandType.Text;
            csInfo.Parameters = parameters;
            object obj = da.ExecuteScalar(csInfo);
            // The scalar is compared by type against DBNull before it is parsed; parsing its
            // string form turns 3 into true and 0 into false.
            if (obj.GetType() != typeof(DBNull))
            {
                result = (int.Parse(obj.ToString()) > 0);
            }

            return result;
        }

        /// <summary>
        /// ¼ì²â¿Í»§×éÊÇ·ñÓÐ¹ØÁªÓÃ»§
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        public static bool IsContainsUser(string groupID)
        {
            // This follows the same pattern as Exists but counts RightChannelGroup rows, which are
            // the user assignments for the group. Delete does not consult this count and does not
            // remove those rows.
            bool result = false;
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT  COUNT(1)");
            sbSQL.AppendLine("FROM    RightChannelGroup");
            sbSQL.AppendLine("WHERE   GroupID = @GroupID");

            DataAccess da = new DataAccess();
            IDataParameter[] parameters = new IDataParameter[] { 
                da.AddParameter("@GroupID", DataAccess.DataType.SqlVarChar),				//»õÆ·±àºÅ
            };
            parameters[0].Value = groupID;
            DataAccess.CommandStruct csInfo = new DataAccess.CommandStruct();
            csInfo.CommandText = sbSQL.ToString();
            csInfo.CommandType = CommandType.Text;
            csInfo.Parameters = parameters;
            object obj = da.ExecuteScalar(csInfo);
            // A DBNull scalar leaves the result false; any positive count means at least one user
            // is assigned to the group.
            if (obj.GetType() != typeof(DBNull))
            {
                result = (int.Parse(obj.ToString()) > 0);
            }

            return result;
        }

        /// <summary>
        /// ²éÕÒ·ûºÏÌõ¼þµÄÊý¾ÝÐÐ
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <returns></returns>
        public static DataSet Find(DataSet dsFindCondition)
        {
            // The database object comes from DatabaseService, and the connection opened below is
            // the one the command finally runs on.
            var _database = DatabaseService.NewDatabase();
            // Right filtering is considered only when the option string is exactly "1"; any other
            // value, including an empty one, turns it off.
            bool isRightControl = Generic.GetOptions("IsRightControl") == "1";
            // The using block disposes the connection when the method returns the DataSet or when
            // it throws.
            using (DbConnection conn = _database.CreateConnection())
            {
                conn.Open();

                // This builder stays empty unless the user-rights branch adds the CTE, so in the
                // usual case the final text is only the SELECT.
                StringBuilder sbRootNodSql = new StringBuilder();
                StringBuilder sbSql = new StringBuilder();
                sbSql.AppendLine("SELECT * FROM ChannelGroup");
                // WHERE 1=1 lets every filter below be appended the same way, as an "AND ..."
                // line, whatever its position.
                sbSql.AppendLine("WHERE 1=1");

                // The command is created early so parameters can be attached while conditions are
                // read. Its text is replaced once all filters are known.
                DbCommand cmd = _database.GetSqlStringCommand(sbSql.ToString());
                // A null condition set, or one with no tables, adds no filter and returns every
                // ChannelGroup row.
                if (dsFindCondition != null && dsFindCondition.Tables.Count >= 1)
                {
                    // Each row holds one condition. ID names the filter and DATA holds its value.
                    // IDs that match no case fall to default and are ignored.
                    foreach (DataRow drw in dsFindCondition.Tables[0].Rows)
                    {

                        // ToLower makes the ID match case-insensitive; for example, "GroupName"
                        // selects the groupname case.
                        string id = drw["ID"].ToString().ToLower();
                        object data = drw["DATA"];
                        switch (id)
                        {
                            #region ÓÃ»§ÊÚÈ¨
                            case "__userno":
                                // DATA is treated as a user number. The first cell of the first
                                // returned row is taken as that user's organization, and no row
                                // means no organization filter.
                                DataTable dt = RightBusiness.SelectData(data.ToString(), "OrganizationID").Tables[0];
                                if (dt.Rows.Count < 1) break;
                                Guid guid = ConvertService.ConvertToGuid(dt.Rows[0][0]);
                                bool isfiltering = (!string.IsNullOrEmpty(guid.ToString())
                                    && data.ToString() != "SYSTEM");
                                // Both the per-user condition and the IsRightControl option must
                                // hold before the organization filter is added.
                                if (isfiltering && isRightControl)
                                {
                                    // A CTE has to begin the statement. This text is therefore
                                    // kept in its own builder and placed in front of the SELECT
                                    // below. It collects the organisation @ID and all of its
                                    // descendants; the root is excluded from the recursive step so
                                    // that a self-parented row cannot loop.
                                    sbRootNodSql.AppendLine(@"With RootNodeCTE(id, ParentID) 
                                                                                        As ( 
                                                                                            SELECT id, ParentID FROM RightOrganization WHERE ID = @ID
                                                                                            UNION ALL
                                                                                            SELECT ct.id, ct.ParentID FROM RootNodeCTE
                                                                                                 INNER JOIN RightOrganization ct  ON RootNodeCTE.id = ct.ParentID
                                                                                            WHERE ct.id <> @ID
                                                                                            ) 
                                                                                ");
                                    // This restricts rows to the user's organization and all of
                                    // its descendants. For example, a user in organization A,
                                    // where A has child B and B has child C, sees groups whose
                                    // OrganizationID is A, B or C.
                                    sbSql.AppendLine("     AND OrganizationID IN (SELECT id FROM RootNodeCTE)");

                                    // The parameter name "ID" binds to @ID, which both halves of
                                    // the CTE use.
                                    _database.AddInParameter(cmd, "ID", DbType.Guid, guid);
                                }
                                break;
                            #endregion
                            case "groupid":
                                sbSql.AppendLine(" AND GroupID LIKE @GroupID");
                                // The value is trimmed and wrapped in wildcards, so DATA " G01 "
                                // becomes "%G01%" and matches any GroupID that contains G01.
                                _database.AddInParameter(cmd, "GroupID", DbType.String, "%" + data.ToString().Trim() + "%");
                                break;
                            case "groupname":
                                sbSql.AppendLine(" AND GroupName LIKE @GroupName");
                                // GroupName is matched the same way, as a trimmed substring
                                // anywhere in the name.
                                _database.AddInParameter(cmd, "GroupName", DbType.String, "%" + data.ToString().Trim() + "%");
                                break;
                            default:
                                break;
                        }
                    }
                }
                // The CTE text must come first, because a WITH clause has to start the statement
                // that uses RootNodeCTE.
                cmd.CommandText = sbRootNodSql.ToString() + sbSql.ToString();
                cmd.Connection = conn;
                DataSet ds = _database.ExecuteDataSet(cmd);
                // The first table is renamed so callers can read it as ds.Tables["ChannelGroup"].
                ds.Tables[0].TableName = "ChannelGroup";
                return ds;
            }
        }

        /// <summary>
        /// ¸ù¾Ý±àºÅ,ËµÃ÷:µ÷ÓÃ´Ë·½·¨Ç°±ØÐëÅÐ¶ÏÊÇ·ñÓÐÏà¹ØµÄÊý¾ÝÈ¨ÏÞ.
        /// </summary>
        /// <param name="groupID">¿Í»§×é±àºÅ</param>
        /// <returns>·µ»Ø¿Í»§×éÈÝÆ÷</returns>
        public static DataSet SelectByGroupID(string groupID)
        {
            // The batch returns thirteen result sets in a fixed order. The index-based renaming
            // below depends on that order. Adding, removing or reordering a SELECT requires
            // changing both places together.
            StringBuilder sbSQL = new StringBuilder();
            // The header row carries the channel's Abbrev from Customer and the organization name.
            // LEFT JOIN keeps the group row even when either lookup finds nothing.
            sbSQL.AppendLine("SELECT a.*,ct.Abbrev ChannelAbbrev, rot.Organization FROM [ChannelGroup] a");
            sbSQL.AppendLine("     LEFT JOIN Customer ct ON a.ChannelID=ct.Customer_ID");
            sbSQL.AppendLine("     LEFT JOIN RightOrganization rot ON a.OrganizationID = rot.ID");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            // Each set below returns the link rows of one child table for the group. LEFT JOIN
            // adds display columns from the lookup table and keeps link rows that have no match
            // there.
            sbSQL.AppendLine("SELECT a.*, b.Company_abv, b.Company_Na");
            sbSQL.AppendLine("FROM ChannelGroupCompany a");
            sbSQL.AppendLine("     LEFT JOIN Company b ON a.Company_id = b.Company_id");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            sbSQL.AppendLine("SELECT a.*");
            sbSQL.AppendLine("FROM ChannelGroupBrand a");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            sbSQL.AppendLine("SELECT a.*, b.Warehouse_Na");
            sbSQL.AppendLine("FROM ChannelGroupWare a");
            sbSQL.AppendLine("     LEFT JOIN Warehouse b ON a.Warehouse_No = b.Warehouse_No");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            sbSQL.AppendLine("SELECT a.*, b.Abbrev, b.Customer_na");
            sbSQL.AppendLine("FROM ChannelGroupCust a");
            sbSQL.AppendLine("     LEFT JOIN Customer b ON a.Customer_id = b.Customer_id");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            sbSQL.AppendLine("SELECT a.*, b.Supply_Abv, b.Supply_Na ");
            sbSQL.AppendLine("FROM ChannelGroupSupply a");
            sbSQL.AppendLine("     LEFT JOIN Supply b ON a.Supply_No = b.Supply_No");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            sbSQL.AppendLine("SELECT a.*");
            sbSQL.AppendLine("FROM ChannelGroupMaterial_Type a");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            sbSQL.AppendLine("SELECT a.* , b.Store_Abv, b.Store_Na");
            sbSQL.AppendLine("FROM ChannelGroupStore a");
            sbSQL.AppendLine("     LEFT JOIN Store b ON a.Store_ID = b.Store_ID");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            // This has the same shape as the ChannelGroupWare set but is read from a separate
            // table.
            sbSQL.AppendLine("SELECT a.*, b.Warehouse_Na ");
            sbSQL.AppendLine("FROM ChannelGroupWareEdit a");
            sbSQL.AppendLine("     LEFT JOIN Warehouse b ON a.Warehouse_No = b.Warehouse_No");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            // This has the same shape as the ChannelGroupCust set but is read from a separate
            // table.
            sbSQL.AppendLine("SELECT a.*, b.Abbrev, b.Customer_na");
            sbSQL.AppendLine("FROM ChannelGroupCustEdit a");
            sbSQL.AppendLine("     LEFT JOIN Customer b ON a.Customer_id = b.Customer_id");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            sbSQL.AppendLine("SELECT a.*, b.RepOffice_Abv");
            sbSQL.AppendLine("FROM ChannelGroupRepOffice a");
            sbSQL.AppendLine("     LEFT JOIN RepOffice b ON a.RepOffice_ID = b.RepOffice_ID");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            sbSQL.AppendLine("SELECT a.*, b.Abbrev");
            sbSQL.AppendLine("FROM ChannelGroupCostAccount a");
            sbSQL.AppendLine("     LEFT JOIN CostAccount b ON a.CostAccountNo = b.CostAccountNo");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");
            sbSQL.AppendLine();
            // This has the same shape as the ChannelGroupCostAccount set but is read from a
            // separate table.
            sbSQL.AppendLine("SELECT a.*, b.Abbrev");
            sbSQL.AppendLine("FROM ChannelGroupCostAccountEdit a");
            sbSQL.AppendLine("     LEFT JOIN CostAccount b ON a.CostAccountNo = b.CostAccountNo");
            sbSQL.AppendLine("WHERE a.GroupID = @GroupID");

            Database database = DatabaseService.NewDatabase();
            DbCommand cmd = database.GetSqlStringCommand(sbSQL.ToString());

            // The single GroupID parameter is shared by all thirteen SELECTs in the batch.
            // AnsiString sends the value as non-Unicode text.
            database.AddInParameter(cmd, "GroupID", DbType.AnsiString, groupID);
            DataSet ds = DatabaseService.ExecuteDataSetWithKey(cmd);
            // These names are the keys Save uses in its ds.Tables[...] lookups. Renaming one here
            // means Save no longer finds that table by name.
            ds.Tables[0].TableName = "ChannelGroup";
            ds.Tables[1].TableName = "ChannelGroupCompany";
            ds.Tables[2].TableName = "ChannelGroupBrand";
            ds.Tables[3].TableName = "ChannelGroupWare";
            ds.Tables[4].TableName = "ChannelGroupCust";
            ds.Tables[5].TableName = "ChannelGroupSupply";
            ds.Tables[6].TableName = "ChannelGroupMaterial_Type";
            ds.Tables[7].TableName = "ChannelGroupStore";
            ds.Tables[8].TableName = "ChannelGroupWareEdit";
            ds.Tables[9].TableName = "ChannelGroupCustEdit";
            ds.Tables[10].TableName = "ChannelGroupRepOffice";
            ds.Tables[11].TableName = "ChannelGroupCostAccount";
            ds.Tables[12].TableName = "ChannelGroupCostAccountEdit";
            return ds;
        }

        /// <summary>
        /// ¸üÐÂ»òÌí¼ÓÊý¾Ý¼Ç¼
        /// </summary>
        /// <param name="ds">´ý¸üÐÂµÄÊý¾ÝÈÝÆ÷</param>
        /// <param name="groupID"></param> 
        public static void Save(DataSet ds, string groupID)
        {
            // The DataSet must contain a "ChannelGroup" table. If it has no rows, the method
            // returns before any connection or SQL work and the database is left unchanged.
            if (ds.Tables["ChannelGroup"].Rows.Count == 0) return;

            // AcceptChanges marks every row Unchanged and removes rows marked Deleted, so only
            // rows still present in the DataSet are copied to the server.
            ds.AcceptChanges();
            DataAccess da = new DataAccess();
            // The connection is created here, and ManualConnection is set so the DataAccess object
            // works with this connection.
            da.Connection = new SqlConnection(da.ConnectionString);
            da.ManualConnection = true;
            bool isTransaction = false;
            IDbTransaction transactionObj = null;
            StringBuilder sbSQL = new StringBuilder();
            // The "##" prefix makes a global temporary table in SQL Server. A GUID without dashes
            // gives a name made of "##" and 32 hex digits, so concurrent saves do not share a
            // table.
            string userTable = "##" + Guid.NewGuid().ToString().Replace("-", "");    //±£´æÐèÒªË¢ÐÂÈ¨ÏÞµÄÓÃ»§

            // When the ChannelGroup table has no OrganizationID column, the header INSERT below
            // omits that column.
            bool existOrganizationID = Generic.ExistColumn("ChannelGroup", "OrganizationID");

            //¿Í»§×é
            string ChannelGroupTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroup"]);
            //¿Í»§×é¹«Ë¾
            string ChannelGroupCompanyTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupCompany"]);
            //¿Í»§×éÆ·ÅÆ
            string ChannelGroupBrandTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupBrand"]);
            //¿Í»§×é²Ö¿â
            string ChannelGroupWareTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupWare"]);
            //¿Í»§×é¿Í»§
            string ChannelGroupCustTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupCust"]);
            //¿Í»§×é¹©Ó¦ÉÌ
            string ChannelGroupSupplyTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupSupply"]);
            // Like the calls around it, this copies one DataSet table into a server temporary
            // table and returns its name, which is concatenated into the batch. Each table
            // therefore needs the columns the matching INSERT selects, such as Warehouse_No here.
            string ChannelGroupWareEditTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupWareEdit"]);
            string ChannelGroupCustEditTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupCustEdit"]);
            //Ôö¼ÓÓªÏú´¦×ÊÁÏ±£´æÊý¾Ý
            string ChannelGroupRepOfficeTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupRepOffice"]);
            //ÓªÏú×¼Ç®Ïî±£´æÊý¾Ý
            string ChannelGroupCostAccountTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupCostAccount"]);
            //ÓªÏú×¼Ç®ÏîÐÞ¸Ä±£´æÊý¾Ý
            string ChannelGroupCostAccountEditTmpTable = da.DataTableToSqlTmpTable(string.Empty, ds.Tables["ChannelGroupCostAccountEdit"]);

            sbSQL.Length = 0;
            //¿Í»§×é¹«Ë¾
            sbSQL.AppendLine("DELETE FROM [ChannelGroup] WHERE GroupID = @GroupID");
            // Every table in the batch is rewritten as delete-then-insert for this GroupID, so the
            // DataSet acts as a full replacement: a link row missing from the DataSet is gone
            // after the save.
            sbSQL.AppendLine(string.Format("INSERT  INTO [ChannelGroup] ( GroupID, GroupName,ChannelID {0})",
                existOrganizationID ? ",OrganizationID" : ""));
            // GroupID is taken from the @GroupID parameter, not from the temporary table, so every
            // row is written under the groupID argument whatever its own GroupID column holds.
            sbSQL.AppendLine(string.Format("\tSELECT  @GroupID, GroupName,ChannelID {0}",
                existOrganizationID ? ",OrganizationID" : ""));
            sbSQL.AppendLine("\tFROM    " + ChannelGroupTmpTable);
            sbSQL.AppendLine();
            //¿Í»§×é¹«Ë¾
            sbSQL.AppendLine("DELETE FROM [ChannelGroupCompany] WHERE GroupID = @GroupID");
            // Only the key columns are copied; display columns that SelectByGroupID joined in,
            // such as Company_abv, are not written back.
            sbSQL.AppendLine("INSERT  INTO ChannelGroupCompany ( GroupID, Company_ID )");
            sbSQL.AppendLine("SELECT  @GroupID, Company_ID");
            sbSQL.AppendLine("FROM    " + ChannelGroupCompanyTmpTable);
            sbSQL.AppendLine();
            //¿Í»§×éÆ·ÅÆ
            sbSQL.AppendLine("DELETE FROM [ChannelGroupBrand] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("INSERT  INTO ChannelGroupBrand ( GroupID, Brand )");
            sbSQL.AppendLine("SELECT  @GroupID, Brand");
            sbSQL.AppendLine("FROM    " + ChannelGroupBrandTmpTable);
            sbSQL.AppendLine();
            //¿Í»§×é²Ö¿â
            sbSQL.AppendLine("DELETE FROM [ChannelGroupWare] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("INSERT  INTO ChannelGroupWare ( GroupID, Warehouse_No )");
            sbSQL.AppendLine("SELECT  @GroupID, Warehouse_No");
            sbSQL.AppendLine("FROM    " + ChannelGroupWareTmpTable);
            sbSQL.AppendLine();
            //¿Í»§×é¿Í»§
            sbSQL.AppendLine("DELETE FROM [ChannelGroupCust] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("INSERT  INTO ChannelGroupCust ( GroupID, Customer_ID )");
            sbSQL.AppendLine("SELECT  @GroupID, Customer_ID");
            sbSQL.AppendLine("FROM    " + ChannelGroupCustTmpTable);
            sbSQL.AppendLine();
            //¿Í»§×é¹©Ó¦ÉÌ
            sbSQL.AppendLine("DELETE FROM [ChannelGroupSupply] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("INSERT  INTO ChannelGroupSupply ( GroupID, Supply_No )");
            sbSQL.AppendLine("SELECT  @GroupID, Supply_No");
            sbSQL.AppendLine("FROM    " + ChannelGroupSupplyTmpTable);
            sbSQL.AppendLine();
            //¿Í»§×é¿â¾­°ì²Ö¿â
            sbSQL.AppendLine("DELETE FROM [ChannelGroupWareEdit] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("INSERT  INTO ChannelGroupWareEdit ( GroupID, Warehouse_No )");
            sbSQL.AppendLine("SELECT  @GroupID, Warehouse_No");
            sbSQL.AppendLine("FROM    " + ChannelGroupWareEditTmpTable);
            sbSQL.AppendLine();
            //¿Í»§×éÐÞ¸Ä²Ö¿â
            sbSQL.AppendLine("DELETE FROM [ChannelGroupCustEdit] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("INSERT  INTO ChannelGroupCustEdit ( GroupID, Customer_ID )");
            sbSQL.AppendLine("SELECT  @GroupID, Customer_ID");
            sbSQL.AppendLine("FROM    " + ChannelGroupCustEditTmpTable);
            sbSQL.AppendLine();
            sbSQL.AppendLine("DELETE FROM [ChannelGroupRepOffice] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("INSERT  INTO ChannelGroupRepOffice ( GroupID, RepOffice_ID )");
            sbSQL.AppendLine("SELECT  @GroupID, RepOffice_ID");
            sbSQL.AppendLine("FROM    " + ChannelGroupRepOfficeTmpTable);
            sbSQL.AppendLine();
            //¿Í»§×éÓªÏú×¼Ç®Ïî
            sbSQL.AppendLine("DELETE FROM [ChannelGroupCostAccount] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("INSERT  INTO ChannelGroupCostAccount ( GroupID, CostAccountNo )");
            sbSQL.AppendLine("SELECT  @GroupID, CostAccountNo");
            sbSQL.AppendLine("FROM    " + ChannelGroupCostAccountTmpTable);
            sbSQL.AppendLine();
            //¿Í»§×éÓªÏú×¼Ç®ÏîÐÞ¸Ä
            sbSQL.AppendLine("DELETE FROM [ChannelGroupCostAccountEdit] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("INSERT  INTO ChannelGroupCostAccountEdit ( GroupID, CostAccountNo )");
            sbSQL.AppendLine("SELECT  @GroupID, CostAccountNo");
            sbSQL.AppendLine("FROM    " + ChannelGroupCostAccountEditTmpTable);
            sbSQL.AppendLine();

            // After the rewrite, SELECT ... INTO creates the user table from the users assigned to
            // this group, inside the same transaction as the deletes and inserts.
            sbSQL.AppendLine("SELECT DISTINCT UserNo");
            sbSQL.AppendLine("INTO " + userTable);
            sbSQL.AppendLine("FROM RightChannelGroup ");
            sbSQL.AppendLine("WHERE GroupID=@GroupID");
            // The table name is embedded as a quoted literal. It is built only from "##" and GUID
            // hex digits.
            sbSQL.AppendFormat("EXEC pn_UpdateRightFromChannelGroup @UserTable = '{0}' \n",
                userTable);
            try
            {
                da.ManualConnection = true;
                // isTransaction is set only after BeginTransaction succeeds, so the catch block
                // rolls back only when a transaction exists.
                transactionObj = da.Connection.BeginTransaction();
                isTransaction = true;
                // The parameter is declared as varchar of length 50.
                IDataParameter[] parameters = new IDataParameter[]
				{
					da.AddParameter("@GroupID", DataAccess.DataType.SqlVarChar, 50) 
				};
                parameters[0].Value = groupID;
                DataAccess.CommandStruct csInfo = new DataAccess.CommandStruct();
                csInfo.CommandText = sbSQL.ToString();
                csInfo.Parameters = parameters;
                csInfo.CommandType = CommandType.Text;
                // The whole batch runs as one command inside the transaction. If any statement
                // raises an error, the commit is skipped and the catch block rolls back.
                da.NewCommand(csInfo, da.Connection, transactionObj).ExecuteNonQuery();

                transactionObj.Commit();

            }
            catch (Exception ex)
            {
                // After the rollback the exception is rethrown, so callers still see the failure.
                if (isTransaction) transactionObj.Rollback();
                throw ex;
            }
            finally
            {
                // The finally block runs after both commit and failure, closing the connection and
                // clearing ManualConnection.
                da.Close();
                da.ManualConnection = false;
            }
        }

        /// <summary>
        /// Ìá¹©¸ÃÀà¶ÔÊý¾Ý¿â¼Ç¼½øÐÐÉ¾³ýµÄÈë¿Ú,Ö»ÊÇÓÃÓÚ²åÈë      
        /// </summary>
        /// <param name="groupID">¿Í»§×é±àºÅ</param>
        public static void Delete(string groupID)
        {
            StringBuilder sbSQL = new StringBuilder();
            DataAccess da = new DataAccess();
            // The connection is created here and opened explicitly inside the try block before the
            // transaction starts.
            da.Connection = da.NewConnection();
            bool isTransaction = false;
            IDbTransaction transactionObj = null;
            sbSQL.Length = 0;
            // The batch removes the group header and its rows from each linked table, all keyed by
            // the same @GroupID.
            sbSQL.AppendLine("DELETE FROM [ChannelGroup] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("DELETE FROM [ChannelGroupCompany] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("DELETE FROM [ChannelGroupBrand] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("DELETE FROM [ChannelGroupWare] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("DELETE FROM [ChannelGroupCust] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("DELETE FROM [ChannelGroupSupply] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("DELETE FROM [ChannelGroupMaterial_Type] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("DELETE FROM [ChannelGroupStore] WHERE GroupID = @GroupID");
            // The remaining tables are deleted from only when sys.objects lists them as user
            // tables (type 'U'). The batch therefore runs on databases that lack some of them,
            // while the unconditional deletes above need their tables to exist.
            sbSQL.AppendLine("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[ChannelGroupWareEdit]') AND type in (N'U'))");
            sbSQL.AppendLine("     DELETE FROM [ChannelGroupWareEdit] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[ChannelGroupCustEdit]') AND type in (N'U'))");
            sbSQL.AppendLine("     DELETE FROM [ChannelGroupCustEdit] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[ChannelGroupRepOffice]') AND type in (N'U'))");
            sbSQL.AppendLine("     DELETE FROM [ChannelGroupRepOffice] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[ChannelGroupCostAccount]') AND type in (N'U'))");
            sbSQL.AppendLine("     DELETE FROM [ChannelGroupCostAccount] WHERE GroupID = @GroupID");
            sbSQL.AppendLine("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[ChannelGroupCostAccountEdit]') AND type in (N'U'))");
            sbSQL.AppendLine("     DELETE FROM [ChannelGroupCostAccountEdit] WHERE GroupID = @GroupID");

            try
            {
                da.ManualConnection = true;
                da.Connection.Open();
                // As in Save, the transaction flag is set after BeginTransaction, so a failure to
                // open or begin skips the rollback.
                transactionObj = da.Connection.BeginTransaction();
                isTransaction = true;
                IDataParameter[] parameters = new IDataParameter[]{
					da.AddParameter("@GroupID", DataAccess.DataType.SqlVarChar, 50)
				};
                parameters[0].Value = groupID;
                DataAccess.CommandStruct csInfo = new DataAccess.CommandStruct();
                csInfo.CommandText = sbSQL.ToString();
                csInfo.Parameters = parameters;
                csInfo.CommandType = CommandType.Text;

                // All deletes run as one command, so they commit together or the catch block rolls
                // them all back.
                da.NewCommand(csInfo, da.Connection, transactionObj).ExecuteNonQuery();

                transactionObj.Commit();

            }
            catch (Exception ex)
            {
                if (isTransaction) transactionObj.Rollback();
                throw ex;
            }
            finally
            {
                // The connection is closed whether the delete committed or failed.
                da.Connection.Close();
                da.ManualConnection = false;
            }
        }

        /// <summary>
        /// ¸ù¾Ý¿Í»§×é±àºÅ²éÕÒÓÃ»§ÐÅÏ¢
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        public static DataSet SelectUsersByGroupID(string groupID)
        {
            StringBuilder sbSQL = new StringBuilder();
            // LEFT JOIN keeps assignments whose user has no row in [Right]; for those rows
            // UserName comes back null.
            sbSQL.AppendLine("SELECT A.GroupID, A.UserNo, B.UserName ");
            sbSQL.AppendLine("FROM RightChannelGroup A LEFT JOIN [Right] B ON A.UserNo = B.UserNo");
            sbSQL.AppendLine("WHERE A.GroupID = @GroupID");

            DataAccess da = new DataAccess();
            IDataParameter[] parameters = new IDataParameter[] { 
                da.AddParameter("@GroupID", DataAccess.DataType.SqlVarChar),				//»õÆ·±àºÅ
            };
            parameters[0].Value = groupID;
            DataAccess.CommandStruct csInfo = new DataAccess.CommandStruct();
            csInfo.CommandText = sbSQL.ToString();
            csInfo.CommandType = CommandType.Text;
            csInfo.Parameters = parameters;
            // The query returns one result set, read below as the first table.
            DataSet resultSet = da.ExecuteQueryDataSet(csInfo);

            DataTable dtTable = resultSet.Tables[0];
            // The table is renamed so callers can refer to it by this name.
            dtTable.TableName = "RightChannelGroupUsers";
            return resultSet;
        }
    }
}
