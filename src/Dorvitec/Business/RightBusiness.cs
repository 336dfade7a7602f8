/*
 * Reads and writes user accounts kept in the [Right] table, together with each user's right tables
 * (groups, companies, brands, warehouses, customers, suppliers, cost accounts and more) and their
 * per-module flags in RightAdd. Every method is static and no state is shared between calls: each
 * database method builds its own SQL, opens its own DataAccess or Enterprise Library Database, and
 * renames the returned tables so callers can find them by name. Save takes a DataSet shaped like
 * the one SelectByUserNo returns, uploads its tables to temporary tables and replaces the user's
 * rows with delete-then-insert inside one transaction. Optional columns and tables are probed
 * first, through Generic.ExistColumn, Generic.ExistsTable or SQL IF EXISTS, so the same statements
 * also run against schemas that lack them.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Collections.Generic;
using System.Xml;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Dorvitec.DB;
using Torvoza.Core;
using Torvoza.Eip.Entity;


namespace Dorvitec.Business
{
    /// <summary>
    /// Static helpers only, and nothing is cached, so each call sees the database as it is at that
    /// moment. A right row whose Customer_ID, Warehouse_No, Supply_No, Company_ID or RepOffice_ID
    /// is '全部' is read by HasRightForCustomer, HasRightForWarehouse, GetUserByCust and
    /// GetUserAllRight as access to every item of that kind.
    /// </summary>
    public class RightBusiness
    {
        /// <summary>
        /// 是否存在这个用户
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <returns></returns>
        public static bool Exists(string userNo)
        {
            // Stays false only when the scalar is DBNull. COUNT(1) returns 0 rather than NULL when
            // no row matches, so a user who is not there reaches int.Parse as "0" and gives false.
            bool isExists = false;
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT  COUNT(1)");
            sqlBuilder.AppendLine("FROM    [Right]");
            sqlBuilder.AppendLine("WHERE   UserNo = @UserNo");
            DataAccess data = new DataAccess();
            IDataParameter[] parms = new IDataParameter[1];
            // The user number goes in as an AnsiString (varchar) parameter rather than as part of
            // the SQL text, so the command text is the same for every user.
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = parms;
            object result = data.ExecuteScalar(cmd);
            // Example: two [Right] rows with UserNo 'U01' make the scalar 2, which prints as "2",
            // parses to 2, and 2 > 0 returns true. Going through ToString and int.Parse instead of
            // a cast accepts whatever numeric type the provider hands back for COUNT.
            if (result.GetType() != typeof(DBNull))
            {
                isExists = int.Parse(result.ToString()) > 0;
            }
            return isExists;
        }

        /// <summary>
        /// 查找用户信息
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <returns></returns>
        public static DataSet Find(DataSet dsFindCondition)
        {
            // The search is built from three pieces that are joined only at the end: an optional
            // organization CTE prefix, the fixed column list, and a WHERE clause that starts as
            // 'WHERE 1 = 1' so every filter can be appended as ' AND ...'. Conditions come from
            // the first table of dsFindCondition as rows with an ID naming the filter and a Data
            // value. A null DataSet skips all of this and returns every user ordered by UserNo.
            StringBuilder columnSqlBuilder = new StringBuilder();
            StringBuilder whereSqlBuilder = new StringBuilder();
            StringBuilder groupSqlBuilder = new StringBuilder();
            DataAccess data = new DataAccess();
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            List<IDataParameter> paramList = new List<IDataParameter>();

            columnSqlBuilder.AppendLine("SELECT a.UserNo, a.UserName");
            columnSqlBuilder.AppendLine("       ,a.isAdmin");
            columnSqlBuilder.AppendLine("FROM [Right] a");

            whereSqlBuilder.AppendLine("WHERE 1 = 1");

            if (dsFindCondition != null)
            {
                string UserNo = "";
                DataTable dtFindCondition = dsFindCondition.Tables[0];

                // The row with ID '__UserNo' names the user doing the search, not a filter. The
                // organization restriction and the whole loop over the other condition rows sit
                // inside this test, so a condition table without that row applies no filter at all
                // and returns every user.
                DataRow[] rows = dtFindCondition.Select("ID = '__UserNo'");
                if (rows.Length > 0)
                {
                    UserNo = rows[0]["Data"].ToString();
                    Guid currentUserOrganizationGUID;
                    // An empty organization id only gets a random Guid so the variable is
                    // definitely assigned; the IsNullOrEmpty test below still looks at the empty
                    // string and leaves the organization restriction off.
                    string UserNoOrganizationID = GetOrganizationByUserNo(UserNo);
                    if (string.IsNullOrEmpty(UserNoOrganizationID))
                    {
                        currentUserOrganizationGUID = Guid.NewGuid();
                    }
                    else
                    {
                        // new Guid(string) throws FormatException when the text is not a Guid, so
                        // the id returned for the user has to be in Guid text form to get past
                        // this line.
                        currentUserOrganizationGUID = new Guid(UserNoOrganizationID);
                    }
                    
                    // Organization scoping needs all of these at once: the Options value
                    // IsRightControl equal to exactly "1", a non-empty organization id, and a
                    // searching user other than SYSTEM in any letter case. When any one of them
                    // fails, users of every organization can be returned.
                    bool IsRightControl = Generic.GetOptions("IsRightControl") == "1";

                    if (currentUserOrganizationGUID.ToString() != "" 
                        && !string.IsNullOrEmpty(UserNoOrganizationID) 
                        && UserNo.ToUpper() != "SYSTEM" 
                        && IsRightControl)
                    {
                        // The prefix declares @ID and ends the SET with a semicolon before WITH,
                        // because a CTE has to start a new statement; for the same reason this
                        // text is placed in front of the SELECT when the command is assembled. The
                        // anchor is the searcher's own organization, and each recursive step adds
                        // organizations whose ParentID is already in the set, so RootNodeCTE ends
                        // up holding that organization and all of its descendants.
                        groupSqlBuilder.AppendLine("Declare @ID uniqueidentifier ");
                        // The Guid is written into the SQL text in its standard hyphenated form
                        // and cast back to uniqueidentifier, so this part of the query needs no
                        // parameter.
                        groupSqlBuilder.AppendLine(string.Format("Set @ID = CAST('{0}' AS [uniqueidentifier]);", currentUserOrganizationGUID.ToString()));
                        groupSqlBuilder.AppendLine("With RootNodeCTE(id, ParentID) ");
                        groupSqlBuilder.AppendLine("As ");
                        groupSqlBuilder.AppendLine("( ");
                        groupSqlBuilder.AppendLine("SELECT id, ParentID FROM RightOrganization WHERE id = @ID");
                        groupSqlBuilder.AppendLine("UNION ALL");
                        groupSqlBuilder.AppendLine("SELECT ct.id, ct.ParentID FROM RootNodeCTE");
                        groupSqlBuilder.AppendLine("     INNER JOIN RightOrganization ct  ON RootNodeCTE.id = ct.ParentID");
                        // The recursive step excludes @ID, so a child row whose ParentID leads
                        // back to the starting organization cannot add the start a second time.
                        groupSqlBuilder.AppendLine("WHERE ct.id <> @ID");
                        groupSqlBuilder.AppendLine(") ");

                        // Example: with organizations A → B → C and the searcher in B, RootNodeCTE
                        // holds B and C, so only users whose OrganizationID is B or C are
                        // returned; users in A are left out.
                        whereSqlBuilder.AppendLine("        AND a.OrganizationID IN (SELECT id FROM RootNodeCTE)");
                    }

                    foreach (DataRow row in dtFindCondition.Rows)
                    {
                        // Condition IDs are compared in lower case, so 'UserNo', 'USERNO' and
                        // 'userno' all select the same filter. '__UserNo' lowers to '__userno' and
                        // falls to the default branch, as does any ID that is not listed. The
                        // column is read as DATA here and as Data above; a DataRow name lookup
                        // falls back to a case-insensitive match, so both reach the same column.
                        string id = row["ID"].ToString().ToLower();
                        object condition = row["DATA"];

                        switch (id)
                        {
                            case "isadmin":
                                // Only the value '1' adds the admin filter. '0' or any other value
                                // does not restrict the result to non-admins; it simply adds no
                                // filter. ISNULL counts a NULL isAdmin as 0.
                                if (condition.ToString() == "1")
                                    whereSqlBuilder.AppendLine(" AND ISNULL(a.isAdmin,0) = 1");
                                break;
                            case "userno":
                                // Text filters wrap the value in % on both sides so it matches
                                // anywhere in the column: Data 'ab' becomes '%ab%' and matches
                                // UserNo 'xabx' as well as 'ab'.
                                whereSqlBuilder.AppendLine(" AND a.UserNo LIKE @UserNo");
                                IDataParameter userno = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
                                userno.Value = "%" + condition.ToString() + "%";
                                paramList.Add(userno);
                                break;
                            case "username":
                                whereSqlBuilder.AppendLine(" AND a.UserName LIKE @UserName");
                                IDataParameter username = data.AddParameter("@UserName", DataAccess.DataType.AnsiString);
                                username.Value = "%" + condition.ToString() + "%";
                                paramList.Add(username);
                                break;
                            case "rightgroup":
                                string groupnames = "";
                                // A comma-separated list of group IDs becomes one parameter per
                                // item, so the group text is never written into the SQL. Items are
                                // not trimmed: 'G1, G2' yields the values 'G1' and ' G2'.
                                string[] groups = condition.ToString().Split(',');
                                if (groups.Length == 0)
                                    break;

                                int groupIndex = 0;
                                foreach (string group in groups)
                                {
                                    // Parameter names are numbered from 0 in list order, which
                                    // keeps every name distinct within the IN list.
                                    string groupParamName = "@RightGroup" + groupIndex;
                                    groupnames = groupnames + ", " + groupParamName;
                                    IDataParameter groupParam = data.AddParameter(groupParamName, DataAccess.DataType.AnsiString);
                                    groupParam.Value = group;
                                    paramList.Add(groupParam);
                                    groupIndex++;
                                }

                                if (groupnames.Length > 0)
                                {
                                    // Worked example: 'G1,G2' builds ', @RightGroup0,
                                    // @RightGroup1', and removing the first character leaves '
                                    // @RightGroup0, @RightGroup1'; the leading space is still
                                    // valid inside IN (...). An empty Data value still splits into
                                    // one empty item, so the list always has at least one
                                    // parameter.
                                    groupnames = groupnames.Remove(0, 1);  // 去掉首逗号
                                }

                                // EXISTS keeps a user when at least one of their RightGroup rows
                                // has one of the listed GroupIDs, so membership in any single
                                // listed group is enough.
                                whereSqlBuilder.AppendFormat(" AND EXISTS (SELECT 1 FROM RightGroup WHERE GroupID IN ({0}) AND UserNo = a.UserNo) ", groupnames);
                                whereSqlBuilder.AppendLine();

                                break;
                            default:
                                break;
                        }
                    }
                }

                // Parameters are attached only when some filter added one. The organization prefix
                // carries its Guid in the SQL text and needs none.
                if (paramList.Count > 0)
                    cmd.Parameters = paramList.ToArray();
            }

            cmd.CommandType = CommandType.Text;
            // Assembled order: the organization prefix (possibly empty), SELECT ... FROM, the
            // WHERE clauses, then ORDER BY a.UserNo. Table 0 is renamed Right so callers can reach
            // it by name.
            cmd.CommandText = groupSqlBuilder.ToString() + columnSqlBuilder.ToString() + whereSqlBuilder.ToString() + " ORDER BY a.UserNo ASC";
            DataSet result = data.ExecuteQueryDataSet(cmd);
            result.Tables[0].TableName = "Right";

            return result;
        }

        /// <summary>
        /// 查找用户详细数据，返回 DataSet
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns>返回的 DataSet 中包含主表 (Right) 以及从属表 (RightGroup, RightCompany, RightBrand, RightWare, RightCust, RightSupply, RightMaterial_Type, RightStore, RightWareEdit, RightCustEdit, RightRepOffice, RightChannelGroup, RightCostAccount, RightCostAccountEdit) </returns>
        public static DataSet SelectByUserNo(string userNo)
        {
            // The result is a fresh DataSet that tables are moved into: first the user's [Right]
            // row, then up to fourteen right tables fetched by one multi-statement batch. The
            // optional ChannelID and OrganizationID columns are probed first, so their display
            // columns and joins are only written when the column exists.
            DataSet resultDataSet = new DataSet();
            StringBuilder sqlBuilder = new StringBuilder();
            bool isExistChannelID = Generic.ExistColumn("Right", "ChannelID");
            bool isExistOrganizationID = Generic.ExistColumn("Right", "OrganizationID");

            sqlBuilder.AppendLine("SELECT a.*, comt.Company_Abv AS CompanyAbv");
            if (isExistChannelID)
            {
                sqlBuilder.AppendLine("     , ct.Abbrev AS ChannelAbv");
            }
            if (isExistOrganizationID)
                sqlBuilder.AppendLine("     ,RO.Organization");
            sqlBuilder.AppendLine("FROM [Right] a");
            if (isExistChannelID)
            {
                sqlBuilder.AppendLine("     LEFT JOIN Customer ct ON ct.Customer_ID = a.ChannelID");
            }
            if (isExistOrganizationID)
                sqlBuilder.AppendLine(" LEFT JOIN RightOrganization RO ON a.OrganizationID = RO.ID");
            sqlBuilder.AppendLine("     LEFT JOIN Company comt ON a.Company_ID=comt.Company_ID");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");

            // The main row is loaded through DatabaseService.ExecuteDataSetWithKey, a different
            // loader from the one the batch below uses. The DataSet it returns only carries the
            // table until it is moved.
            Database database = DatabaseService.NewDatabase();
            DbCommand cmd = database.GetSqlStringCommand(sqlBuilder.ToString());
            database.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
            DataSet dataSet = DatabaseService.ExecuteDataSetWithKey(cmd);
            DataTable rightTable = dataSet.Tables[0];

            rightTable.TableName = "Right";
            // A DataTable can belong to only one DataSet at a time, and ADO.NET throws when one is
            // added to a second, so the table is removed from its source before it is added to
            // resultDataSet.
            dataSet.Tables.Remove(rightTable);  // 之前为了查找 DataReaderKey, 所以必须先获取 DataSet
            resultDataSet.Tables.Add(rightTable);

            // Setting Length to 0 empties the builder for reuse. Every SELECT in the batch filters
            // on the same @UserNo, so one parameter serves them all. The result sets come back in
            // the order they are written and are named by position after execution.
            sqlBuilder.Length = 0;
            sqlBuilder.AppendLine("SELECT a.* ,b.GroupName");
            sqlBuilder.AppendLine("FROM RightGroup a");
            sqlBuilder.AppendLine("     INNER JOIN GroupRight b ON a.GroupID = b.GroupID");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine("SELECT a.*, b.Company_abv, b.Company_Na");
            sqlBuilder.AppendLine("FROM RightCompany a");
            sqlBuilder.AppendLine("     LEFT JOIN Company b ON a.Company_id = b.Company_id");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine("SELECT a.*");
            sqlBuilder.AppendLine("FROM RightBrand a");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine("SELECT a.*, b.Warehouse_Na");
            sqlBuilder.AppendLine("FROM RightWare a");
            sqlBuilder.AppendLine("     LEFT JOIN Warehouse b ON a.Warehouse_No = b.Warehouse_No");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine("SELECT a.*, b.Abbrev, b.Customer_na");
            sqlBuilder.AppendLine("FROM RightCust a");
            sqlBuilder.AppendLine("     LEFT JOIN Customer b ON a.Customer_id = b.Customer_id");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine("SELECT a.*, b.Supply_Abv, b.Supply_Na ");
            sqlBuilder.AppendLine("FROM RightSupply a");
            sqlBuilder.AppendLine("     LEFT JOIN Supply b ON a.Supply_No = b.Supply_No");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine("SELECT a.*");
            sqlBuilder.AppendLine("FROM RightMaterial_Type a");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine("SELECT a.* , b.Store_Abv, b.Store_Na");
            sqlBuilder.AppendLine("FROM RightStore a");
            sqlBuilder.AppendLine("     LEFT JOIN Store b ON a.Store_ID = b.Store_ID");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            // Optional tables are guarded in SQL. When RightWareEdit does not exist, IF EXISTS
            // skips its SELECT and no result set is produced, so every later result moves up one
            // position. The naming code after the batch mirrors these guards with
            // Generic.ExistsTable.
            sqlBuilder.AppendLine(@"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[RightWareEdit]') AND type in (N'U'))");
            sqlBuilder.AppendLine("SELECT a.*, b.Warehouse_Na ");
            sqlBuilder.AppendLine("FROM RightWareEdit a");
            sqlBuilder.AppendLine("     LEFT JOIN Warehouse b ON a.Warehouse_No = b.Warehouse_No");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine(@"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[RightCustEdit]') AND type in (N'U'))");
            sqlBuilder.AppendLine("SELECT a.*, b.Abbrev, b.Customer_na");
            sqlBuilder.AppendLine("FROM RightCustEdit a");
            sqlBuilder.AppendLine("     LEFT JOIN Customer b ON a.Customer_id = b.Customer_id");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            // These two guards read sysobjects rather than sys.objects; both test for a user table
            // (type 'U') with that name in dbo.
            sqlBuilder.AppendLine(@"IF  EXISTS (SELECT * FROM sysobjects WHERE id = OBJECT_ID(N'[dbo].[RightRepOffice]') AND type in (N'U'))");
            sqlBuilder.AppendLine("SELECT a.*, b.RepOffice_Abv");
            sqlBuilder.AppendLine("FROM RightRepOffice a");
            sqlBuilder.AppendLine("     LEFT JOIN RepOffice b ON a.RepOffice_ID = b.RepOffice_ID");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine(@"IF  EXISTS (SELECT * FROM sysobjects WHERE id = OBJECT_ID(N'[dbo].[RightChannelGroup]') AND type in (N'U'))");
            sqlBuilder.AppendLine("SELECT a.*, b.GroupName");
            sqlBuilder.AppendLine("FROM RightChannelGroup a");
            sqlBuilder.AppendLine("     LEFT JOIN ChannelGroup b ON a.GroupID = b.GroupID");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine("SELECT a.*, b.Abbrev CostAccountAbbrev");
            sqlBuilder.AppendLine("FROM RightCostAccount a");
            sqlBuilder.AppendLine("     LEFT JOIN CostAccount b ON a.CostAccountNo = b.CostAccountNo");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine();

            sqlBuilder.AppendLine("SELECT a.*, b.Abbrev CostAccountAbbrev");
            sqlBuilder.AppendLine("FROM RightCostAccountEdit a");
            sqlBuilder.AppendLine("     LEFT JOIN CostAccount b ON a.CostAccountNo = b.CostAccountNo");
            sqlBuilder.AppendLine("WHERE a.UserNo = @UserNo");

            cmd = database.GetSqlStringCommand(sqlBuilder.ToString());
            database.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
            DataSet tempDataSet = database.ExecuteDataSet(cmd);
            // Tables 0–7 come from unguarded SELECTs and are always present, so they are named by
            // fixed index. Positions after 7 depend on which optional tables exist, so index moves
            // forward one step for each result set that was actually returned.
            tempDataSet.Tables[0].TableName = "RightGroup";
            tempDataSet.Tables[1].TableName = "RightCompany";
            tempDataSet.Tables[2].TableName = "RightBrand";
            tempDataSet.Tables[3].TableName = "RightWare";
            tempDataSet.Tables[4].TableName = "RightCust";
            tempDataSet.Tables[5].TableName = "RightSupply";
            tempDataSet.Tables[6].TableName = "RightMaterial_Type";
            tempDataSet.Tables[7].TableName = "RightStore";
            // Worked example: RightWareEdit missing, RightRepOffice present and RightChannelGroup
            // missing give RightRepOffice at 8, RightCostAccount at 9 and RightCostAccountEdit at
            // 10. With every optional table present, the last two land at 12 and 13.
            int index = 7;

            if (Generic.ExistsTable("RightWareEdit"))
            {
                index++;
                tempDataSet.Tables[index].TableName = "RightWareEdit";

                index++;
                tempDataSet.Tables[index].TableName = "RightCustEdit";
            }

            if (Generic.ExistsTable("RightRepOffice"))
            {
                index++;
                tempDataSet.Tables[index].TableName = "RightRepOffice";
            }

            if (Generic.ExistsTable("RightChannelGroup"))
            {
                index++;
                tempDataSet.Tables[index].TableName = "RightChannelGroup";
            }

            index++;
            tempDataSet.Tables[index].TableName = "RightCostAccount";
            index++;
            tempDataSet.Tables[index].TableName = "RightCostAccountEdit";

            // The tables are copied to a list first, because removing items from a
            // DataTableCollection while a foreach enumerates it would invalidate the enumerator
            // and throw.
            List<DataTable> tableList = new List<DataTable>();
            foreach (DataTable table in tempDataSet.Tables)
            {
                tableList.Add(table);
            }

            foreach (DataTable table in tableList)
            {
                tempDataSet.Tables.Remove(table);  // 之前为了查找 DataReaderKey, 所以必须先获取 DataSet
                resultDataSet.Tables.Add(table);
            }

            // Every table has already been moved out, so Clear finds nothing left to remove. The
            // temporary DataSet is then disposed while resultDataSet keeps the tables.
            tempDataSet.Tables.Clear();
            tempDataSet.Dispose();
            return resultDataSet;
        }

        /// <summary>
        ///  查询用户有权限的渠道
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static DataSet GetChannelInfoByUserNo(string userNo)
        {
            // Returns the Customer rows whose Customer_ID equals the ChannelID on the user's
            // [Right] row, as table ChannelInfo. A user with no row or a NULL ChannelID gets an
            // empty table, and EXISTS returns each customer only once.
            StringBuilder sqlBuilder = new StringBuilder();

            sqlBuilder.AppendLine("SELECT ct.Customer_ID, ct.Abbrev, ct.Customer_Na");
            sqlBuilder.AppendLine("FROM   Customer ct");
            sqlBuilder.AppendLine("WHERE  EXISTS (SELECT 1 FROM [Right] WHERE ChannelID = ct.Customer_ID AND UserNo = @UserNo)");

            DataAccess data = new DataAccess();
            IDataParameter[] parms = new IDataParameter[1];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = parms;
            DataSet result = data.ExecuteQueryDataSet(cmd);
            result.Tables[0].TableName = "ChannelInfo";

            return result;
        }

        /// <summary>
        /// 根据用户号获取用户所属的组织
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static string GetOrganizationByUserNo(string userNo)
        {
            // When [Right] has no OrganizationID column, a brand-new random Guid string is
            // returned. Each call therefore gives a different value, unrelated to any stored
            // organization.
            if (!Generic.ExistColumn("Right", "OrganizationID"))
            {
                return Guid.NewGuid().ToString();
            }
            StringBuilder sqlBuilder = new StringBuilder();
            // Casting to VARCHAR(64) returns the Guid as text, so ToString below gives the
            // hyphenated form that Find passes to new Guid(...).
            sqlBuilder.AppendLine("SELECT CAST(OrganizationID as VARCHAR(64)) AS OrganizationID");
            sqlBuilder.AppendLine("FROM   [Right] ");
            sqlBuilder.AppendLine("WHERE  UserNo = @UserNo");

            DataAccess data = new DataAccess();
            IDataParameter[] parms = new IDataParameter[1];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = parms;

            object value = data.ExecuteScalar(cmd);
            // Only a null scalar is replaced with a random Guid. A DBNull value passes this test
            // and is returned through ToString, which for DBNull is the empty string.
            if (value == null)
                return Guid.NewGuid().ToString();
            else
                return value.ToString();
        }

        /// <summary>
        /// 根据用户号获取用户所属的渠道
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static string GetChannelByUserNo(string userNo)
        {
            // Returns an empty string when [Right] has no ChannelID column or the scalar is null;
            // otherwise returns the ChannelID with surrounding spaces trimmed. A DBNull value also
            // ends up as an empty string through ToString.
            if (!Generic.ExistColumn("Right", "ChannelID"))
            {
                return "";
            }


            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT ChannelID");
            sqlBuilder.AppendLine("FROM   [Right] ");
            sqlBuilder.AppendLine("WHERE  UserNo = @UserNo");

            DataAccess data = new DataAccess();
            IDataParameter[] parms = new IDataParameter[1];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = parms;

            object value = data.ExecuteScalar(cmd);
            if (value == null)
                return "";
            else
                return value.ToString().Trim();
        }

        /// <summary>
        /// 根据 dataset 保存 User 数据 (RightGroup, RightCompany, RightBrand, RightWare, RightCust, RightSupply, RightCostAccount ...)
        /// </summary>
        /// <param name="ds"></param>
        public static void Save(DataSet ds, string userNo)
        {
            // Only the first row of the Right table is saved, and an empty Right table returns
            // before the database is touched. Every statement below binds @UserNo from
            // row["UserNo"].
            DataTable dtRight = ds.Tables["Right"];
            if (dtRight.Rows.Count == 0)
                return;
            DataRow row = dtRight.Rows[0];

            // The optional [Right] columns are probed once so the INSERT column list, its VALUES
            // list and the bound parameters stay in step: each column that is present adds ',Name'
            // to both lists and one parameter.
            bool existChannelID = Generic.ExistColumn("Right", "ChannelID");
            bool existIsAdmin = Generic.ExistColumn("Right", "isAdmin");
            bool existOrganizationID = Generic.ExistColumn("Right", "OrganizationID");
            bool existFindBillDays = Generic.ExistColumn("Right", "FindBillDays");

            // 是否继续渠道的代销权限设置
            DataTable dtChannelGroupTable = null;
            bool isNeedContinueSaveChannelGroup = false;
            // Channel-group saving is active only when the DataSet has a RightChannelGroup table
            // with at least one row. In that case RightCompany through RightCostAccountEdit and
            // RightRepOffice are not written from the DataSet; the stored procedure
            // pn_UpdateRightFromChannelGroup runs instead.
            if (ds.Tables.Contains("RightChannelGroup"))
            {
                dtChannelGroupTable = ds.Tables["RightChannelGroup"];
                isNeedContinueSaveChannelGroup = dtChannelGroupTable.Rows.Count >= 1;
            }

            DataTable dtRightRepOffice = null;
            bool IsNeedContinueSaveRightRepOffice = false;
            // RightRepOffice is written only when its table is present and not empty. A missing or
            // empty table leaves the user's existing RightRepOffice rows as they were, whereas the
            // other right tables are cleared and refilled from their uploads.
            if (ds.Tables.Contains("RightRepOffice"))
            {
                dtRightRepOffice = ds.Tables["RightRepOffice"];
                IsNeedContinueSaveRightRepOffice = dtRightRepOffice.Rows.Count >= 1;
            }
            
            Database database = DatabaseService.NewDatabase();
            // A single connection carries both the temp-table uploads and the transaction, so
            // every later statement runs on the connection that created those tables. The uploads
            // happen before BeginTransaction and are not part of it.
            using (DbConnection conn = database.CreateConnection())
            {
                conn.Open();
                // Each right table of the DataSet is uploaded up front, including the ones the
                // channel-group path does not read. DatabaseService.DataTableToSqlTmpTable returns
                // the table name that the SQL below reads from.
                string rightGroupTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightGroup"]);
                string rightCompanyTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightCompany"]);
                string rightBrandTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightBrand"]);
                string rightWareTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightWare"]);
                string rightWareEditTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightWareEdit"]);
                string rightCustTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightCust"]);
                string rightCustEditTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightCustEdit"]);
                string rightSupplyTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightSupply"]);
                string rightCostAccountTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightCostAccount"]);
                string rightCostAccountEditTableName = DatabaseService.DataTableToSqlTmpTable(database, conn, ds.Tables["RightCostAccountEdit"]);
                string rightRepOffice = string.Empty;
                if (IsNeedContinueSaveRightRepOffice)
                {
                    rightRepOffice = DatabaseService.DataTableToSqlTmpTable(database, conn, dtRightRepOffice);
                }

                string channelGroupTable = string.Empty;
                if (isNeedContinueSaveChannelGroup)
                {
                    channelGroupTable = DatabaseService.DataTableToSqlTmpTable(database, conn, dtChannelGroupTable);
                }

                // From here on, every statement is enlisted in tran. Any failure rolls back the
                // whole replacement, so the [Right] row is never left rewritten while its right
                // tables are only partly refilled.
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    // The user row is replaced by DELETE then INSERT rather than UPDATE, so any
                    // [Right] column not in this list gets its default or NULL. Placeholders
                    // {0}–{3} add the optional column names and {4}–{7} the matching parameters.
                    // Example: with only ChannelID and isAdmin present, the lists end in
                    // ',ChannelID ,isAdmin' and ',@ChannelID ,@isAdmin'.
                    string sqlStr = string.Format(@"DELETE FROM [Right] WHERE UserNo = @UserNo;
                                 INSERT INTO [Right] (UserNo, UserName, Description, Password, WarehouseID,
                                        CustomerID, ZoneID, SuperPower, M_USher_OR_R, TranSet,
                                        Discount, UnPosted, OverCredit, ModiOrdersPrice, Rebate,
                                        MobileTel, MobileTelType, ShutOut, Region, Lock,LockDate,Company_ID
                                        {0} {1} {2} {3})
                                 VALUES(@UserNo, @UserName, @Description, @Password, @WarehouseID,
                                        @CustomerID, @ZoneID, @SuperPower, @M_USher_OR_R, @TranSet,
                                        @Discount, @UnPosted, @OverCredit, @ModiOrdersPrice, @Rebate,
                                        @MobileTel, @MobileTelType, @ShutOut, @Region, @Lock,@LockDate,@Company_ID
                                        {4} {5} {6} {7})
                                 ",
                                        existChannelID ? ",ChannelID" : "",
                                        existIsAdmin ? ",isAdmin" : "",
                                        existOrganizationID ? ",OrganizationID" : "",
                                        existFindBillDays ? ",FindBillDays" : "",
                                        existChannelID ? ",@ChannelID" : "",
                                        existIsAdmin ? ",@isAdmin" : "",
                                        existOrganizationID ? ",@OrganizationID" : "",
                                        existFindBillDays ? ",@FindBillDays" : "");

                    using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                    {
                        database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                        database.AddInParameter(cmd, "UserName", DbType.AnsiString, row["UserName"]);
                        database.AddInParameter(cmd, "Description", DbType.AnsiString, row["Description"]);
                        // The password from the DataSet is trimmed and passed through
                        // Generic.EncryptEx before storage, with the same key string that
                        // ChangePassword uses, so ChangePassword can compare its encrypted old
                        // password against the stored value.
                        database.AddInParameter(cmd, "Password", DbType.AnsiString, Generic.EncryptEx(ConvertService.ConvertToString(row["Password"]).Trim(), "PASSWORD_ENCRYPTION_KEY"));
                        database.AddInParameter(cmd, "WarehouseID", DbType.AnsiString, row["WarehouseID"]);
                        database.AddInParameter(cmd, "CustomerID", DbType.AnsiString, row["CustomerID"]);
                        database.AddInParameter(cmd, "ZoneID", DbType.AnsiString, row["ZoneID"]);
                        database.AddInParameter(cmd, "SuperPower", DbType.Boolean, row["SuperPower"]);
                        database.AddInParameter(cmd, "M_USher_OR_R", DbType.Decimal, row["M_USher_OR_R"]);
                        database.AddInParameter(cmd, "TranSet", DbType.Boolean, row["TranSet"]);
                        database.AddInParameter(cmd, "Discount", DbType.Decimal, row["Discount"]);
                        database.AddInParameter(cmd, "UnPosted", DbType.Boolean, row["UnPosted"]);
                        database.AddInParameter(cmd, "OverCredit", DbType.Boolean, row["OverCredit"]);
                        database.AddInParameter(cmd, "ModiOrdersPrice", DbType.Boolean, row["ModiOrdersPrice"]);
                        database.AddInParameter(cmd, "Rebate", DbType.Decimal, row["Rebate"]);
                        database.AddInParameter(cmd, "MobileTel", DbType.AnsiString, row["MobileTel"]);
                        database.AddInParameter(cmd, "MobileTelType", DbType.AnsiString, row["MobileTelType"]);
                        database.AddInParameter(cmd, "ShutOut", DbType.Boolean, row["ShutOut"]);
                        database.AddInParameter(cmd, "Region", DbType.AnsiString, row["Region"]);
                        database.AddInParameter(cmd, "Lock", DbType.Boolean, row["Lock"]);
                        database.AddInParameter(cmd, "LockDate", DbType.Date, row["LockDate"]);
                        database.AddInParameter(cmd, "Company_ID", DbType.AnsiString, row["Company_ID"]);
                        if (existChannelID)
                        {
                            database.AddInParameter(cmd, "ChannelID", DbType.AnsiString, row["ChannelID"]);
                        }
                        if (existIsAdmin)
                        {
                            database.AddInParameter(cmd, "isAdmin", DbType.AnsiString, row["isAdmin"]);
                        }

                        if (existOrganizationID)
                        {
                            // OrganizationID is bound as DbType.Guid and FindBillDays as Int16,
                            // while isAdmin goes as AnsiString. Row values are passed as they are,
                            // so a DBNull in the row stores NULL.
                            database.AddInParameter(cmd, "OrganizationID", DbType.Guid, row["OrganizationID"]);
                        }

                        if (existFindBillDays)
                        {
                            database.AddInParameter(cmd, "FindBillDays", DbType.Int16, row["FindBillDays"]);
                        }
                        // The command is given the shared connection and the transaction
                        // explicitly before it runs; the same two assignments come before every
                        // command below, and that is what keeps them all inside tran.
                        cmd.Connection = conn;
                        cmd.Transaction = tran;

                        cmd.ExecuteNonQuery();
                    }

                    // Group membership is replaced from the uploaded RightGroup table, reading
                    // only its GroupID column; an empty table leaves the user in no group.
                    sqlStr = string.Format(@"DELETE FROM RightGroup WHERE UserNo = @UserNo;
                                       INSERT INTO RightGroup(UserNo,GroupID)
                                       SELECT @UserNo,GroupID
                                       FROM [{0}]
                        ", rightGroupTableName);
                    using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                    {
                        database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                        cmd.Connection = conn;
                        cmd.Transaction = tran;

                        cmd.ExecuteNonQuery();
                    }

                    // RightAdd is rebuilt from the groups just saved: for each module, a flag is 1
                    // when any selected group grants it. MAX does not accept bit, so each flag is
                    // cast to INT, aggregated and cast back. Example: group A has AddNew 0 and
                    // group B has AddNew 1 for module M, so MAX gives 1 and the user gets AddNew
                    // on M. The DELETE also discards rights written earlier by SaveRightAdd.
                    sqlStr = string.Format(@"DELETE FROM RightAdd WHERE UserNo = @UserNo;
                                       INSERT INTO RightAdd(UserNo, ModuleID, AddNew, Modify, DeleteRec, ReadRec,Post, AddIn)
                                       SELECT @UserNo,ModuleID,CAST(MAX(CAST(AddNew AS INT)) AS BIT) AS AddNew,
                                             CAST(MAX(CAST(Modify AS INT)) AS BIT) AS Modify,
                                             CAST(MAX(CAST(DeleteRec AS INT)) AS BIT) AS DeleteRec,
                                             CAST(MAX(CAST(ReadRec AS INT)) AS BIT) AS ReadRec,
                                             CAST(MAX(CAST(Post AS INT)) AS BIT) AS Post,
                                             CAST(MAX(CAST(AddIn AS INT)) AS BIT) AS AddIn
                                       FROM GroupRightAdd a
                                       WHERE EXISTS (SELECT 1 FROM [{0}] b WHERE a.GroupID=b.GroupID)
                                       GROUP BY ModuleID
                        ", rightGroupTableName);
                    using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                    {
                        database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                        cmd.Connection = conn;
                        cmd.Transaction = tran;

                        cmd.ExecuteNonQuery();
                    }

                    // channelGroupTable is non-empty exactly when isNeedContinueSaveChannelGroup
                    // is true, so this branch and the one further down choose the same case. With
                    // no channel groups, the user's RightChannelGroup rows are only deleted.
                    if (!string.IsNullOrEmpty(channelGroupTable))
                    {
                        sqlStr = string.Format(@"DELETE FROM RightChannelGroup WHERE UserNo = @UserNo;
                                       INSERT INTO RightChannelGroup(UserNo,GroupID)
                                       SELECT @UserNo,GroupID
                                       FROM [{0}]
                        ", channelGroupTable);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        sqlStr = "DELETE FROM RightChannelGroup WHERE UserNo = @UserNo";
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }
                    }

                    // On the channel-group path, the explicit right-table writes in the else
                    // branch are skipped entirely. Which rows change on this path is decided
                    // inside pn_UpdateRightFromChannelGroup, not in this method.
                    if (isNeedContinueSaveChannelGroup)
                    {
                        // 代销的渠道权限保存
                        string userTempTable = DatabaseService.NewTempTableName();
                        // The procedure receives the name of a one-row table that holds the user
                        // number, not the number itself. That table is created with SELECT ...
                        // INTO on this connection inside tran.
                        sqlStr = string.Format("SELECT @UserNO AS UserNo INTO [{0}]", userTempTable);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }

                        using (DbCommand cmd = database.GetStoredProcCommand("pn_UpdateRightFromChannelGroup"))
                        {
                            database.AddInParameter(cmd, "UserTable", DbType.AnsiString, userTempTable);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // Without channel groups, each right table is cleared for the user and
                        // refilled from its uploaded table, so an empty DataTable removes all of
                        // the user's rows of that kind.
                        sqlStr = string.Format(@"DELETE FROM RightCompany WHERE UserNo = @UserNo;
                                       INSERT INTO RightCompany(UserNo,Company_ID)
                                       SELECT @UserNo,Company_ID
                                       FROM [{0}]
                            ", rightCompanyTableName);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }

                        sqlStr = string.Format(@"DELETE FROM RightBrand WHERE UserNo = @UserNo;
                                       INSERT INTO RightBrand(UserNo,Brand)
                                       SELECT @UserNo,Brand
                                       FROM [{0}]
                            ", rightBrandTableName);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }

                        // Warehouse and customer codes are trimmed on both sides before insert, so
                        // ' W01 ' is stored as 'W01'. Brand, company, supplier, cost-account and
                        // rep-office values are copied without trimming.
                        sqlStr = string.Format(@"DELETE FROM RightWare WHERE UserNo = @UserNo;
                                       INSERT INTO RightWare(UserNo,Warehouse_No)
                                       SELECT @UserNo, Rtrim(Ltrim(Warehouse_No)) Warehouse_No
                                       FROM [{0}]
                            ", rightWareTableName);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }

                        sqlStr = string.Format(@"DELETE FROM RightWareEdit WHERE UserNo = @UserNo;
                                       INSERT INTO RightWareEdit(UserNo,Warehouse_No)
                                       SELECT @UserNo, Rtrim(Ltrim(Warehouse_No)) Warehouse_No
                                       FROM [{0}]
                            ", rightWareEditTableName);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }

                        sqlStr = string.Format(@"DELETE FROM RightCust WHERE UserNo = @UserNo;
                                       INSERT INTO RightCust(UserNo,Customer_ID)
                                       SELECT @UserNo, Rtrim(Ltrim(Customer_ID)) Customer_ID
                                       FROM [{0}] A  
                            ", rightCustTableName);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }

                        sqlStr = string.Format(@"DELETE FROM RightCustEdit WHERE UserNo = @UserNo;
                                       INSERT INTO RightCustEdit(UserNo,Customer_ID)
                                       SELECT @UserNo, Rtrim(Ltrim(Customer_ID)) Customer_ID
                                       FROM [{0}]
                            ", rightCustEditTableName);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }

                        sqlStr = string.Format(@"DELETE FROM RightSupply WHERE UserNo = @UserNo;
                                       INSERT INTO RightSupply(UserNo,Supply_No)
                                       SELECT @UserNo,Supply_No
                                       FROM [{0}]
                            ", rightSupplyTableName);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }

                        // 仓库成本权限控制
                        sqlStr = string.Format(@"DELETE FROM RightCostAccount WHERE UserNo = @UserNo;
                                       INSERT INTO RightCostAccount(UserNo,CostAccountNo)
                                       SELECT @UserNo,CostAccountNo
                                       FROM [{0}]
                            ", rightCostAccountTableName);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }
                        sqlStr = string.Format(@"DELETE FROM RightCostAccountEdit WHERE UserNo = @UserNo;
                                       INSERT INTO RightCostAccountEdit(UserNo,CostAccountNo)
                                       SELECT @UserNo,CostAccountNo
                                       FROM [{0}]
                            ", rightCostAccountEditTableName);
                        using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                        {
                            database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                            cmd.Connection = conn;
                            cmd.Transaction = tran;

                            cmd.ExecuteNonQuery();
                        }

                        if (IsNeedContinueSaveRightRepOffice)
                        {
                            sqlStr = string.Format(@"DELETE FROM RightRepOffice WHERE UserNo = @UserNo;
                                       INSERT INTO RightRepOffice(UserNo,RepOffice_ID)
                                       SELECT @UserNo,RepOffice_ID
                                       FROM [{0}]
                            ", rightRepOffice);
                            using (DbCommand cmd = database.GetSqlStringCommand(sqlStr))
                            {
                                database.AddInParameter(cmd, "UserNo", DbType.AnsiString, row["UserNo"]);
                                cmd.Connection = conn;
                                cmd.Transaction = tran;

                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    // Commit runs only after every statement has succeeded. The catch rolls back
                    // and rethrows, and the using block then closes the connection.
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The old password is checked against the stored one, and the stored one is then replaced,
        /// both in encrypted form. The method throws with a message when the user does not exist or
        /// when the old password does not match, and writes nothing in either case.
        /// </summary>
        public static void ChangePassword(string userNo, string oldPassword, string newPassword)
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // ISNULL turns a NULL password into '', so an existing user gives a string scalar. The
            // null/DBNull test below is therefore what identifies a user who is not there.
            sqlBuilder.AppendLine("SELECT ISNULL(Password, '') AS Password");
            sqlBuilder.AppendLine("FROM   [Right] ");
            sqlBuilder.AppendLine("WHERE  UserNo = @UserNo");

            DataAccess data = new DataAccess();
            IDataParameter[] parms = new IDataParameter[1];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = parms;
            object result = data.ExecuteScalar(cmd);
            if (result == null || result == DBNull.Value)
            {
                throw new Exception("用户名不存在");
            }
            string password = result.ToString().Trim();

            // Both sides are trimmed and compared as encrypted text, so the check depends on
            // EncryptEx producing the same output for the same input and key each time.
            if (password != Generic.EncryptEx(oldPassword, "PASSWORD_ENCRYPTION_KEY").Trim())
            {
                throw new Exception("旧密码不正确");
            }

            sqlBuilder.Length = 0;
            sqlBuilder.AppendLine("UPDATE [Right] ");
            sqlBuilder.AppendLine("SET Password = @NewPassword ");
            sqlBuilder.AppendLine("WHERE UserNo = @UserNo");

            // When a PasswordHistory table exists, the same batch trims the history and appends to
            // it. If the user already has two or more entries, every entry except the one with the
            // latest BuildDate is deleted before the new password is inserted, so at most two
            // remain. Example: entries dated d1 < d2 < d3 leave d3 and then gain the new one; with
            // a single entry nothing is deleted and the insert makes two.
            if (Generic.ExistsTable("PasswordHistory"))
            {
                sqlBuilder.AppendLine("IF Exists(SELECT UserNo FROM PasswordHistory Where UserNo = @UserNo GROUP BY UserNo HAVING COUNT(*)>=2) ");
                sqlBuilder.AppendLine("     DELETE FROM PasswordHistory ");
                sqlBuilder.AppendLine("         WHERE BuildDate NOT IN (SELECT MAX(BuildDate) FROM PasswordHistory Where UserNo = @UserNo )");
                sqlBuilder.AppendLine("              AND UserNo = @UserNo ");
                sqlBuilder.AppendLine(" INSERT INTO PasswordHistory ( UserNo, Password, BuildDate ) VALUES ( @UserNo, @NewPassword, GETDATE() ) ");
            }

            // A new parameter array is built because the update batch needs @NewPassword as well
            // as @UserNo. The encrypted value goes into [Right] and, when the table exists, into
            // PasswordHistory.
            parms = new IDataParameter[2];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            parms[1] = data.AddParameter("@NewPassword", DataAccess.DataType.AnsiString);
            parms[1].Value = Generic.EncryptEx(newPassword, "PASSWORD_ENCRYPTION_KEY");

            cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = parms;
            data.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// 查出用户的权限，返回 DataSet( UIModuleNet, RightAdd )
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static DataSet SelectAllRightAddByUserNo(string userNo, string version)
        {
            // One command runs two SELECTs: the visible UIModuleNet rows become table UIModuleNet,
            // and the user's RightAdd rows grouped by module become table RightAdd. Only the
            // module table is narrowed by version; RightAdd keeps every module the user has rows
            // for.
            DataSet dsResult = null;

            StringBuilder sqlBuilder = new StringBuilder();

            // 先查出模块信息表的内容
            sqlBuilder.Length = 0;
            sqlBuilder.AppendLine(" SELECT  a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, CAST(a.SoftExplain AS VARCHAR(1000)) AS SoftExplain");
            sqlBuilder.AppendLine(" FROM UIModuleNet a");
            sqlBuilder.AppendLine(" WHERE   a.isVisible = 1");
            sqlBuilder.AppendLine(" ORDER BY a.id");
            sqlBuilder.AppendLine();

            // 再查出用户权限表的内容，并把用户所属权组中所有的权限合并，如果有一个权限组有权限，则用户有权限
            sqlBuilder.AppendLine(" SELECT a.ModuleID,");
            // Each flag is folded with MAX over the user's rows for the module after ISNULL to 0
            // and a cast to INT. The returned flags are therefore integers 0 or 1, not bits, and
            // duplicate rows for a module collapse into one.
            sqlBuilder.AppendLine("		   MAX( CAST( ISNULL(a.AddNew, 0) AS INT) ) AS AddNew,");
            sqlBuilder.AppendLine("        MAX( CAST( ISNULL(a.Modify, 0) AS INT) ) AS MODIFY,");
            sqlBuilder.AppendLine("        MAX( CAST( ISNULL(a.DeleteRec, 0) AS INT) ) AS DeleteRec,");
            sqlBuilder.AppendLine("        MAX( CAST( ISNULL(a.ReadRec, 0) AS INT) ) AS ReadRec,");
            sqlBuilder.AppendLine("        MAX( CAST( ISNULL(a.Post, 0) AS INT) ) AS Post,");
            sqlBuilder.AppendLine("        MAX( CAST( ISNULL(a.AddIn, 0) AS INT) ) AS AddIn");
            sqlBuilder.AppendLine(" FROM RightAdd a");
            sqlBuilder.AppendLine(" WHERE a.UserNo = @UserNo");
            sqlBuilder.AppendLine(" GROUP BY a.ModuleID");

            DataAccess data = new DataAccess();
            IDataParameter[] parms = new IDataParameter[1];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = parms;

            dsResult = data.ExecuteQueryDataSet(cmd);

            dsResult.Tables[0].TableName = "UIModuleNet";
            dsResult.Tables[1].TableName = "RightAdd";

            DataTable MyUIModuleNetTable = dsResult.Tables[0];

            // Version codes are upper-cased, so 'vip' and 'VIP' take the same branch. A01, W01,
            // M01 and KB call FilterUIModule with the same code the default branch would pass; EIP
            // keeps every row; VIP keeps only the listed modules; D05, D01 and POS drop their
            // listed modules.
            switch (version.ToUpper())
            {
                case "A01":
                    Generic.FilterUIModule(MyUIModuleNetTable, "A01");
                    break;
                case "W01":
                    Generic.FilterUIModule(MyUIModuleNetTable, "W01");
                    break;
                case "M01":
                    Generic.FilterUIModule(MyUIModuleNetTable, "M01");
                    break;
                case "EIP":
                    break;
                case "KB":
                    Generic.FilterUIModule(MyUIModuleNetTable, "KB");
                    break;

                case "VIP":
                    ArrayList VIPArrayList = new ArrayList();
                    VIPArrayList.Add("PosVIP");
                    VIPArrayList.Add("VIPIntegralExchange");
                    VIPArrayList.Add("VipAddIntegral");
                    VIPArrayList.Add("VIPIntegralHis");
                    VIPArrayList.Add("VIPAmountHis");
                    VIPArrayList.Add("VipIntegralPolicy");
                    VIPArrayList.Add("AddValuePolicy");
                    VIPArrayList.Add("VipGrade");
                    VIPArrayList.Add("IntegralAmount");
                    VIPArrayList.Add("_Right");
                    VIPArrayList.Add("GroupRight");
                    VIPArrayList.Add("ChannelGroupRight");
                    VIPArrayList.Add("SRight");
                    VIPArrayList.Add("RetailPayment");
                    VIPArrayList.Add("Spromo");

                    // Rows are removed from the last index down, so RemoveAt never shifts a row
                    // the loop has not yet visited. ArrayList.Contains uses string equality, so
                    // matching against ModuleID is exact and case-sensitive: 'PosVip' would not
                    // match 'PosVIP'.
                    for (int i = MyUIModuleNetTable.Rows.Count - 1; i >= 0; i--)
                    {
                        if (!VIPArrayList.Contains(MyUIModuleNetTable.Rows[i]["ModuleID"].ToString()))
                            MyUIModuleNetTable.Rows.RemoveAt(i);
                    }
                    break;
                case "D05":
                    ArrayList SourceArrayList = new ArrayList();
                    SourceArrayList.Add("Abase");
                    SourceArrayList.Add("Agoods");
                    SourceArrayList.Add("Abarcode");
                    SourceArrayList.Add("ASupply");
                    SourceArrayList.Add("Mod_Option");
                    SourceArrayList.Add("SSizeRef");

                    // D05 is the inverse of VIP: the listed modules are removed and every other
                    // row stays.
                    for (int i = MyUIModuleNetTable.Rows.Count - 1; i >= 0; i--)
                    {
                        if (SourceArrayList.Contains(MyUIModuleNetTable.Rows[i]["ModuleID"].ToString()))
                            MyUIModuleNetTable.Rows.RemoveAt(i);
                    }
                    break;
                case "D01":
                case "POS":

                    // D01 and POS share one exclusion list; rows whose ModuleID is in it are
                    // removed and all others are kept.
                    ArrayList arrList = new ArrayList();
                    arrList.Add("VIPIntegralHis");
                    arrList.Add("VsAmountHis");
                    arrList.Add("VipAmountHis");
                    arrList.Add("VipIntegralPolicy");
                    arrList.Add("AddValuePolicy");
                    arrList.Add("VipGrade");

                    for (int i = MyUIModuleNetTable.Rows.Count - 1; i >= 0; i--)
                    {
                        if (arrList.Contains(MyUIModuleNetTable.Rows[i]["ModuleID"].ToString()))
                            MyUIModuleNetTable.Rows.RemoveAt(i);
                    }
                    break;
                default:
                    Generic.FilterUIModule(MyUIModuleNetTable, version.ToUpper());
                    break;
            }


            // SoftExplain is dropped from the returned module table only after filtering.
            // AcceptChanges then leaves the remaining rows in the Unchanged state, so callers
            // receive no pending changes.
            MyUIModuleNetTable.Columns.Remove("SoftExplain");
            dsResult.AcceptChanges();

            return dsResult;
        }

        /// <summary>
        /// 查出用户的权限，返回 DataSet( RightAdd )
        /// 返回的 DataSet 中 RightAdd 是用户对模块的完整权限。ex：所有模块都被记录，没有权限的用户也会被标识为 0
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static DataSet SelectRightAddByUserNo(string userNo, string version)
        {
            // Returns one table, RightAdd, with a row per module and the user's six flags beside
            // it. Modules the user has no RightAdd row for still appear, with every flag 0,
            // because of the LEFT JOIN and ISNULL. The module list comes from UIModuleNet.xml in
            // the application directory when that file exists, and from the UIModuleNet table
            // otherwise.
            StringBuilder sqlBuilder = new StringBuilder();
            DataSet dsResult = ReadUIModuleNetData(userNo);
            if (dsResult == null)
            {
                sqlBuilder.Length = 0;
                // With the Options row AccessRightCompatibleVB set to '1', RightAdd is matched on
                // 'Eip_' + ModuleID and the returned ModuleID carries that prefix as well.
                // Example: module 'Abase' is joined to RightAdd rows for 'Eip_Abase' and comes
                // back as 'Eip_Abase'. Otherwise the plain ModuleID is used on both sides.
                sqlBuilder.AppendLine(" IF EXISTS( SELECT 1 FROM Options WHERE [Name] = 'AccessRightCompatibleVB' AND Data = '1' )");
                sqlBuilder.AppendLine(" BEGIN");
                // DISTINCT collapses identical output rows, for example when RightAdd holds two
                // identical rows for the same user and module; rows whose flags differ stay
                // separate.
                sqlBuilder.AppendLine(" SELECT DISTINCT a.id, a.ParentID, a.Depth, ('Eip_' + a.ModuleID) As ModuleID, a.ModuleName, a.isModule,a.isReport, CAST(a.SoftExplain AS VARCHAR(1000)) AS SoftExplain,");
                sqlBuilder.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
                sqlBuilder.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
                sqlBuilder.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
                sqlBuilder.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
                sqlBuilder.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
                sqlBuilder.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
                sqlBuilder.AppendLine(" FROM    UIModuleNet a");
                sqlBuilder.AppendLine("         LEFT JOIN RightAdd b ON ('Eip_' + a.ModuleID) = b.ModuleID AND b.UserNo = @UserNo");
                sqlBuilder.AppendLine(" WHERE   a.isVisible = 1");
                sqlBuilder.AppendLine(" ORDER BY a.id");
                sqlBuilder.AppendLine(" END");
                sqlBuilder.AppendLine(" ELSE");
                sqlBuilder.AppendLine(" BEGIN");
                sqlBuilder.AppendLine(" SELECT DISTINCT a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, CAST(a.SoftExplain AS VARCHAR(1000)) AS SoftExplain,");
                sqlBuilder.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
                sqlBuilder.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
                sqlBuilder.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
                sqlBuilder.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
                sqlBuilder.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
                sqlBuilder.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
                sqlBuilder.AppendLine(" FROM    UIModuleNet a");
                sqlBuilder.AppendLine("         LEFT JOIN RightAdd b ON a.ModuleID = b.ModuleID AND b.UserNo = @UserNo");
                sqlBuilder.AppendLine(" WHERE   a.isVisible = 1");
                sqlBuilder.AppendLine(" ORDER BY a.id");
                sqlBuilder.AppendLine(" END");

                DataAccess data = new DataAccess();
                IDataParameter[] parms = new IDataParameter[1];
                parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
                parms[0].Value = userNo;
                DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
                cmd.CommandText = sqlBuilder.ToString();
                cmd.CommandType = CommandType.Text;
                cmd.Parameters = parms;

                dsResult = data.ExecuteQueryDataSet(cmd);
            }
            // Both sources return their module rows as table 0, and renaming it to RightAdd gives
            // callers the same table name either way.
            DataTable MyUIModuleNetTable = dsResult.Tables[0];
            MyUIModuleNetTable.TableName = "RightAdd";
            // Same version switch as in SelectAllRightAddByUserNo, but applied here to the
            // combined module-and-flag rows.
            switch (version.ToUpper())
            {
                case "A01":
                    Generic.FilterUIModule(MyUIModuleNetTable, "A01");
                    break;
                case "W01":
                    Generic.FilterUIModule(MyUIModuleNetTable, "W01");
                    break;
                case "M01":
                    Generic.FilterUIModule(MyUIModuleNetTable, "M01");
                    break;
                case "EIP":
                    break;
                case "KB":
                    Generic.FilterUIModule(MyUIModuleNetTable, "KB");
                    break;

                case "VIP":
                    ArrayList VIPArrayList = new ArrayList();
                    VIPArrayList.Add("PosVIP");
                    VIPArrayList.Add("VIPIntegralExchange");
                    VIPArrayList.Add("VipAddIntegral");
                    VIPArrayList.Add("VIPIntegralHis");
                    VIPArrayList.Add("VIPAmountHis");
                    VIPArrayList.Add("VipIntegralPolicy");
                    VIPArrayList.Add("AddValuePolicy");
                    VIPArrayList.Add("VipGrade");
                    VIPArrayList.Add("IntegralAmount");
                    VIPArrayList.Add("_Right");
                    VIPArrayList.Add("GroupRight");
                    VIPArrayList.Add("ChannelGroupRight");
                    VIPArrayList.Add("SRight");
                    VIPArrayList.Add("RetailPayment");
                    VIPArrayList.Add("Spromo");
                    for (int i = MyUIModuleNetTable.Rows.Count - 1; i >= 0; i--)
                    {
                        if (!VIPArrayList.Contains(MyUIModuleNetTable.Rows[i]["ModuleID"].ToString()))
                            MyUIModuleNetTable.Rows.RemoveAt(i);
                    }
                    break;
                case "D05":
                    ArrayList SourceArrayList = new ArrayList();
                    SourceArrayList.Add("Abase");
                    SourceArrayList.Add("Agoods");
                    SourceArrayList.Add("Abarcode");
                    SourceArrayList.Add("ASupply");
                    SourceArrayList.Add("Mod_Option");
                    SourceArrayList.Add("SSizeRef");
                    for (int i = MyUIModuleNetTable.Rows.Count - 1; i >= 0; i--)
                    {
                        if (SourceArrayList.Contains(MyUIModuleNetTable.Rows[i]["ModuleID"].ToString()))
                            MyUIModuleNetTable.Rows.RemoveAt(i);
                    }
                    break;
                case "D01":
                case "POS":
                    ArrayList arrList = new ArrayList();
                    arrList.Add("VIPIntegralHis");
                    arrList.Add("VsAmountHis");
                    arrList.Add("VipAmountHis");
                    arrList.Add("VipIntegralPolicy");
                    arrList.Add("AddValuePolicy");
                    arrList.Add("VipGrade");
                    for (int i = MyUIModuleNetTable.Rows.Count - 1; i >= 0; i--)
                    {
                        if (arrList.Contains(MyUIModuleNetTable.Rows[i]["ModuleID"].ToString()))
                            MyUIModuleNetTable.Rows.RemoveAt(i);
                    }
                    break;
                default:
                    Generic.FilterUIModule(MyUIModuleNetTable, version.ToUpper());
                    break;
            }
            


            // The XML path also selects a.SoftExplain, so the column exists for this removal on
            // both paths.
            MyUIModuleNetTable.Columns.Remove("SoftExplain");
            dsResult.AcceptChanges();

            return dsResult;
        }
        /// <summary>
        /// 判断是否存在运行目录下是否存在UIModuleNet.xml文件
        /// </summary>
        /// <returns></returns>
        public static bool IsExistUIModuleNetXmlFile()
        {
            // The file is looked for in the application base directory, and a backslash is added
            // only when the directory string lacks one, so 'C:\App\' and 'C:\App' both lead to
            // 'C:\App\UIModuleNet.xml'. ReadUIModuleNetData builds the same path.
            string fileName;
            if (AppDomain.CurrentDomain.BaseDirectory.EndsWith("\\"))
                fileName = AppDomain.CurrentDomain.BaseDirectory + "UIModuleNet.xml";
            else
                fileName = AppDomain.CurrentDomain.BaseDirectory + "\\UIModuleNet.xml";
            return System.IO.File.Exists(fileName);
        }
        /// <summary>
        ///  查出用户的权限，返回 DataSet ( RightAdd )
        /// </summary>
        /// <returns></returns>
        public static DataSet SelectRightAddByUserNo(string userNo)
        {
            // Unlike the two-argument overload, this one reads the UIModule table, applies no
            // version filter and has no file fallback. Only visible rows with id below 130000 are
            // listed, each with the user's flags, or 0 where the user has no RightAdd row.
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT  a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, CAST(a.SoftExplain AS VARCHAR(1000)) AS SoftExplain,");
            sqlBuilder.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
            sqlBuilder.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
            sqlBuilder.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
            sqlBuilder.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
            sqlBuilder.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
            sqlBuilder.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
            sqlBuilder.AppendLine("FROM    UIModule a");
            sqlBuilder.AppendLine("        LEFT JOIN RightAdd b ON a.ModuleID = b.ModuleID AND b.UserNo = @UserNo");
            sqlBuilder.AppendLine("WHERE   a.isVisible = 1 AND a.id<130000");
            sqlBuilder.AppendLine("ORDER BY a.id");

            DataAccess data = new DataAccess();
            IDataParameter[] parms = new IDataParameter[1];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = parms;

            DataSet dsResult = data.ExecuteQueryDataSet(cmd);

            DataTable RightAddTable = dsResult.Tables[0];
            RightAddTable.TableName = "RightAdd";

            RightAddTable.Columns.Remove("SoftExplain");
            dsResult.AcceptChanges();

            return dsResult;
        }


        /// <summary>
        /// 根据 DataSet 中的数据 保存用户权限到数据库
        /// </summary>
        /// <param name="ds">包含用户权限的 DataSet</param>
        /// <param name="userNo"></param>
        public static void SaveRightAdd(DataSet ds, string userNo)
        {
            // All of the user's RightAdd rows are replaced with the rows of the DataSet's first
            // table, whatever its name. AcceptChanges runs first, so rows marked Deleted are
            // removed from the table and only current rows are uploaded.
            StringBuilder sqlBuilder = new StringBuilder();
            DataAccess data = new DataAccess();
            // ManualConnection stays true from the upload through the insert that reads the
            // uploaded table. The finally block closes the DataAccess and resets the flag even
            // when the insert fails.
            data.ManualConnection = true;
            ds.AcceptChanges();
            DataTable dtData = ds.Tables[0];
            string rightTmpTable = data.DataTableToSqlTmpTable(string.Empty, dtData);

            sqlBuilder.Length = 0;
            // The delete and the insert go out as one batch in a single command, with @UserNo
            // declared at size 50. Save later rebuilds RightAdd from the user's groups, which
            // replaces whatever this method wrote.
            sqlBuilder.AppendLine("DELETE FROM [RightAdd] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("INSERT  INTO RightAdd ( UserNo, ModuleID, AddNew, Modify, DeleteRec, ReadRec,");
            sqlBuilder.AppendLine("                        Post, AddIn )");
            sqlBuilder.AppendLine("SELECT  @UserNo, ModuleID, AddNew, Modify, DeleteRec, ReadRec,");
            sqlBuilder.AppendLine("\t\tPost, AddIn");
            sqlBuilder.AppendLine("FROM    " + rightTmpTable);

            IDataParameter[] parms = new IDataParameter[1];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString, 50);
            parms[0].Value = userNo;
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.Parameters = parms;
            cmd.CommandType = CommandType.Text;
            try
            {
                data.ExecuteNonQuery(cmd);
            }
            finally
            {
                data.Close();
                data.ManualConnection = false;
            }
        }


        /// <summary>
        /// 根据 UserNo 删除一条用户记录（包括 用户权限表中的数据）
        /// </summary>
        /// <param name="userNo"></param>
        public static void Delete(string userNo)
        {
            // The user row and every right row are removed by one batch inside one transaction.
            // Optional tables are guarded with IF EXISTS, so a table that is not there is skipped
            // instead of failing the batch.
            StringBuilder sqlBuilder = new StringBuilder();
            DataAccess data = new DataAccess();
            data.Connection = data.NewConnection();

            // isBeginTran records whether BeginTransaction succeeded, so the catch rolls back only
            // a transaction that exists; a failure in Open is rethrown without touching idt.
            bool isBeginTran = false;
            IDbTransaction idt = null;

            sqlBuilder.Length = 0;
            sqlBuilder.AppendLine("DELETE FROM [Right] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightGroup] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightAdd] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightCompany] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightBrand] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightWare] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightCust] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightSupply] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightMaterial_Type] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightStore] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightCostAccount] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine("DELETE FROM [RightCostAccountEdit] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine(@"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[RightWareEdit]') AND type in (N'U'))");
            sqlBuilder.AppendLine("     DELETE FROM [RightWareEdit] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine(@"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[RightCustEdit]') AND type in (N'U'))");
            sqlBuilder.AppendLine("     DELETE FROM [RightCustEdit] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine(@"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[RightRepOffice]') AND type in (N'U'))");
            sqlBuilder.AppendLine("     DELETE FROM [RightRepOffice] WHERE UserNo = @UserNo");
            sqlBuilder.AppendLine(@"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[RightChannelGroup]') AND type in (N'U'))");
            sqlBuilder.AppendLine("     DELETE FROM [RightChannelGroup] WHERE UserNo = @UserNo");

            try
            {
                data.ManualConnection = true;
                data.Connection.Open();
                idt = data.Connection.BeginTransaction();
                isBeginTran = true;

                IDataParameter[] parms = new IDataParameter[1];
                parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString, 50);
                parms[0].Value = userNo;
                DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
                cmd.CommandText = sqlBuilder.ToString();
                cmd.Parameters = parms;
                cmd.CommandType = CommandType.Text;
                // The command is created with the connection and idt passed to NewCommand, and
                // Commit runs only after the whole batch has returned.
                data.NewCommand(cmd, data.Connection, idt).ExecuteNonQuery();
                idt.Commit();
            }
            catch (Exception ex)
            {
                if (isBeginTran)
                    idt.Rollback();
                throw ex;
            }
            finally
            {
                // The finally closes the connection created by NewConnection above, after commit
                // or rollback, and resets ManualConnection.
                data.Connection.Close();
                data.ManualConnection = false;
            }
        }

        /// <summary>
        /// 获得渠道的所有客户资料， 参数 channelID 为 null 时返回所有客户资料
        /// </summary>
        /// <param name="channelID"></param>
        /// <returns></returns>
        public static DataSet GetAllCustListByChannel(string channelID)
        {
            // A null, empty or whitespace-only channelID returns every customer; otherwise the
            // channel itself and every customer below it in the ParentChannelID tree. The
            // OrganizationID and organization-name columns are added only when Customer has an
            // OrganizationID column.
            StringBuilder sqlBuilder = new StringBuilder();
            DataAccess data = new DataAccess();
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();

            bool existOrganizationID = Generic.ExistColumn("Customer", "OrganizationID");

            if (channelID != null && channelID.Trim() != "")
            {
                sqlBuilder.Length = 0;
                // @Customer_id is declared VARCHAR(10), and assigning a longer value to it in SQL
                // Server keeps only the first ten characters before the CTE starts.
                sqlBuilder.AppendLine("Declare @Customer_id VARCHAR(10) ");
                sqlBuilder.AppendLine("Set @Customer_id = @ChannelID;");
                // Worked example: customers C2 and C3 have ParentChannelID C1, and C4 has C2.
                // Starting at C1, the anchor yields C1, the first step adds C2 and C3, the next
                // adds C4, and the step after finds no children, which ends the recursion. Rows
                // equal to the start id are never added again.
                sqlBuilder.AppendLine("With RootNodeCTE(Customer_id, ParentChannelID) ");
                sqlBuilder.AppendLine("As ");
                sqlBuilder.AppendLine("( ");
                sqlBuilder.AppendLine("  SELECT Customer_id, ParentChannelID FROM Customer WHERE Customer_id = @Customer_id");
                sqlBuilder.AppendLine("  UNION ALL");
                sqlBuilder.AppendLine("  SELECT ct.Customer_id, ct.ParentChannelID FROM RootNodeCTE");
                sqlBuilder.AppendLine("         INNER JOIN Customer ct  ON RootNodeCTE.Customer_id = ct.ParentChannelID");
                sqlBuilder.AppendLine("  WHERE ct.Customer_id <> @Customer_id");
                sqlBuilder.AppendLine(") ");

                sqlBuilder.AppendLine("SELECT a.Customer_ID, a.Abbrev, a.Customer_Na");
                // When the column is missing, AppendLine("") only adds an empty line and the
                // statement stays valid.
                sqlBuilder.AppendLine(existOrganizationID ? ",a.OrganizationID, RO.Organization " : "");
                sqlBuilder.AppendLine("FROM Customer a");
                if (existOrganizationID)
                {
                    sqlBuilder.AppendLine(" LEFT JOIN RightOrganization RO ON a.OrganizationID = RO.ID");
                }
                // ISNULL maps a NULL Customer_ID to '' before the IN test; the result covers the
                // full tree, including the start channel itself.
                sqlBuilder.AppendLine("WHERE ISNULL(a.Customer_ID, '') IN (SELECT Customer_ID FROM RootNodeCTE)");

                IDataParameter[] parms = new IDataParameter[1];
                parms[0] = data.AddParameter("@ChannelID", DataAccess.DataType.AnsiString);
                parms[0].Value = channelID;

                cmd.Parameters = parms;
            }
            else
            {
                sqlBuilder.Length = 0;
                sqlBuilder.AppendLine("SELECT a.Customer_ID, a.Abbrev, a.Customer_Na");
                if (existOrganizationID)
                {
                    sqlBuilder.AppendLine(", a.OrganizationID , RO.Organization");
                }
                sqlBuilder.AppendLine("FROM Customer a");
                if (existOrganizationID)
                {
                    sqlBuilder.AppendLine(" LEFT JOIN RightOrganization RO ON a.OrganizationID = RO.ID");
                }
            }



            cmd.CommandType = CommandType.Text;
            cmd.CommandText = sqlBuilder.ToString();
            DataSet result = data.ExecuteQueryDataSet(cmd);


            result.Tables[0].TableName = "CustList";

            return result;
        }

        /// <summary>
        /// 获得渠道的所有仓库，参数 channelID 为 null 时返回所有仓库
        /// </summary>
        /// <param name="channelID"></param>
        /// <returns></returns>
        public static DataSet GetAllWareListByChannel(string channelID)
        {
            // Uses the same channel tree as GetAllCustListByChannel but returns warehouses whose
            // ChannelID lies in that tree, with a NULL ChannelID compared as ''. A blank channelID
            // returns every warehouse.
            StringBuilder sqlBuilder = new StringBuilder();
            DataAccess data = new DataAccess();
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();

            bool existOrganizationID = Generic.ExistColumn("Warehouse", "OrganizationID");

            if (channelID != null && channelID.Trim() != "")
            {
                sqlBuilder.AppendLine("Declare @Customer_id VARCHAR(10) ");
                sqlBuilder.AppendLine("Set @Customer_id = @ChannelID;");
                sqlBuilder.AppendLine("With RootNodeCTE(Customer_id, ParentChannelID) ");
                sqlBuilder.AppendLine("As ");
                sqlBuilder.AppendLine("( ");
                sqlBuilder.AppendLine("  SELECT Customer_id, ParentChannelID FROM Customer WHERE Customer_id = @Customer_id");
                sqlBuilder.AppendLine("  UNION ALL");
                sqlBuilder.AppendLine("  SELECT ct.Customer_id, ct.ParentChannelID FROM RootNodeCTE");
                sqlBuilder.AppendLine("         INNER JOIN Customer ct  ON RootNodeCTE.Customer_id = ct.ParentChannelID");
                sqlBuilder.AppendLine("  WHERE ct.Customer_id <> @Customer_id");
                sqlBuilder.AppendLine(") ");

                sqlBuilder.AppendLine("SELECT a.Warehouse_No, a.Warehouse_Na");
                sqlBuilder.AppendLine(existOrganizationID ? ",RO.OrganizationID,RO.Organization" : "");
                sqlBuilder.AppendLine("FROM Warehouse a");
                sqlBuilder.AppendLine(existOrganizationID ? "LEFT JOIN RightOrganization RO ON A.OrganizationID = RO.ID" : "");
                sqlBuilder.AppendLine("WHERE ISNULL(a.ChannelID, '') IN (SELECT Customer_ID FROM RootNodeCTE)");

                IDataParameter[] parms = new IDataParameter[1];
                parms[0] = data.AddParameter("@ChannelID", DataAccess.DataType.AnsiString);
                parms[0].Value = channelID;

                cmd.Parameters = parms;
            }
            else
            {
                sqlBuilder.AppendLine("SELECT a.Warehouse_No, a.Warehouse_Na");
                sqlBuilder.AppendLine(existOrganizationID ? ",RO.OrganizationID,RO.Organization" : "");
                sqlBuilder.AppendLine("FROM Warehouse a");
                sqlBuilder.AppendLine(existOrganizationID ? "LEFT JOIN RightOrganization RO ON A.OrganizationID = RO.ID" : "");

            }

            cmd.CommandType = CommandType.Text;
            cmd.CommandText = sqlBuilder.ToString();
            DataSet result = data.ExecuteQueryDataSet(cmd);


            result.Tables[0].TableName = "WareList";

            return result;
        }

        /// <summary>
        /// 指定用户是否拥有了越信的权利
        /// </summary>
        /// <param name="userNo">用户名称</param>
        /// <returns>是否拥有越信权力</returns>
        public static bool IsHasOverCreditPower(string userNo)
        {
            // Returns false when the user has no row. ISNULL makes a NULL OverCredit read as 0,
            // and Convert.ToBoolean turns the bit into true or false.
            bool isPower = false;

            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT ISNULL(OverCredit, 0) AS OverCredit");
            sqlBuilder.AppendLine("FROM   [Right] ");
            sqlBuilder.AppendLine("WHERE  UserNo = @UserNo");

            DataAccess data = new DataAccess();
            IDataParameter[] parms = new IDataParameter[1];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = parms;
            object obj = data.ExecuteScalar(cmd);
            if (obj != null && obj != DBNull.Value)
            {
                isPower = Convert.ToBoolean(obj);
            }

            return isPower;
        }

        /// <summary>
        /// 获取用户的地区权限。没有地区信息时返回空字符串
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static string GetUserRegionRight(string userNo)
        {
            // Returns the Region with surrounding spaces trimmed, or '' when the user has no row
            // or Region is NULL; a Region made only of spaces also ends up as ''.
            string result = "";

            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT ISNULL(Region, '') AS Region");
            sqlBuilder.AppendLine("FROM [Right]");
            sqlBuilder.AppendLine("WHERE UserNo = @UserNo ");

            DataAccess data = new DataAccess();
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlBuilder.ToString();
            cmd.CommandType = CommandType.Text;
            IDataParameter[] parms = new IDataParameter[1];
            parms[0] = data.AddParameter("@UserNo", DataAccess.DataType.AnsiString);
            parms[0].Value = userNo;
            cmd.Parameters = parms;

            object obj = data.ExecuteScalar(cmd);
            if (obj != null && obj != DBNull.Value)
            {
                result = obj.ToString().Trim();
            }

            return result;
        }

        /// <summary>
        /// 获取有客户权限的所有用户
        /// </summary>
        /// <param name="dtCust"></param>
        /// <param name="isEditRight">是否是可修改权限</param>
        /// <returns></returns>
        public static DataTable GetUserByCust(DataTable dtCust, bool isEditRight)
        {
            // Lists each user once who holds view rights (RightCust) or edit rights
            // (RightCustEdit) on any customer in dtCust. dtCust is uploaded to a temporary table
            // and is expected to have a No column with customer ids. The DataAccess connection is
            // opened manually before the upload and closed after the query.
            StringBuilder sqlBuilder = new StringBuilder();
            DataAccess data = new DataAccess();
            data.ManualConnection = true;
            data.Connection = data.NewConnection();
            data.Open();
            string tableName = isEditRight ? "RightCustEdit" : "RightCust";
            string custTermTable = data.DataTableToSqlTmpTable(string.Empty, dtCust);
            sqlBuilder.AppendLine("SELECT DISTINCT a.UserNo, r.UserName");
            sqlBuilder.AppendFormat("FROM [{0}] a \n", tableName);
            sqlBuilder.AppendLine("     INNER JOIN [Right] r ON r.UserNo = a.UserNo ");
            // A right row with Customer_ID '全部' matches as soon as the uploaded table has any row.
            // Example: dtCust holds C5; U1 has RightCust C5, U2 has '全部' and U3 has C9, so U1 and
            // U2 are returned and U3 is not. An empty dtCust returns no users.
            sqlBuilder.AppendFormat("WHERE EXISTS (SELECT 1 FROM [{0}] T WHERE T.No = a.Customer_ID OR a.Customer_ID = '全部') \n", custTermTable);

            DataTable userTermTable = data.ExecuteQueryDataTable(sqlBuilder.ToString());

            data.Close();
            data.ManualConnection = false;

            return userTermTable;
        }

        /// <summary>
        /// Returns the user's [Right] row limited to the requested columns, plus RO.Organization
        /// when [Right] has an OrganizationID column. The column names go through BuildColumnList,
        /// which brackets each one, and the query runs on an explicitly opened connection.
        /// </summary>
        public static DataSet SelectData(string userNo, string columnNames)
        {
            bool existOrganizationID = Generic.ExistColumn("Right", "OrganizationID");
            columnNames = BuildColumnList(columnNames);
            Database db = DatabaseService.NewDatabase();
            using (DbConnection dbConn = db.CreateConnection())
            {
                dbConn.Open();
                StringBuilder sqlBuilder = new StringBuilder();
                // Example: columnNames 'UserNo, UserName' with the organization column present
                // gives SELECT [UserNo], [UserName] , RO.Organization FROM [Right] LEFT JOIN
                // RightOrganization RO ON ... WHERE UserNo=@UserNo.
                sqlBuilder.AppendFormat("SELECT {0} {1} FROM [Right] {2} \n", columnNames, existOrganizationID ? ", RO.Organization" : "", existOrganizationID ? " LEFT JOIN RightOrganization RO ON [Right].[OrganizationID] = RO.[ID]" : "");
                sqlBuilder.AppendLine("WHERE UserNo=@UserNo");

                DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                cmd.Connection = dbConn;

                return db.ExecuteDataSet(cmd);
            }
        }

        /// <summary>
        /// Turns a comma list into bracket-quoted identifiers. Each part is trimmed, one enclosing
        /// pair of brackets is removed, empty parts are skipped, and any ']' inside a name is
        /// doubled before wrapping, so ' [UserNo] , a]b' becomes '[UserNo], [a]]b]'. A bare '*'
        /// item stays '*'. Null, empty or '*' alone returns '*', and a list with no non-empty part,
        /// such as ', ,', throws ArgumentException.
        /// </summary>
        private static string BuildColumnList(string columnNames)
        {
            if (string.IsNullOrEmpty(columnNames) || columnNames.Trim() == "*")
                return "*";

            List<string> columns = new List<string>();
            foreach (string part in columnNames.Split(','))
            {
                string name = part.Trim();
                if (name.Length >= 2 && name.StartsWith("[") && name.EndsWith("]"))
                    name = name.Substring(1, name.Length - 2);
                if (name.Length == 0)
                    continue;
                columns.Add(name == "*" ? "*" : "[" + name.Replace("]", "]]") + "]");
            }

            if (columns.Count == 0)
                throw new ArgumentException("columnNames");
            return string.Join(", ", columns.ToArray());
        }

        /// <summary>
        /// 获取用户信息--用于登陆
        /// </summary>
        /// <param name="useNo">用户名称</param>
        /// <param name="Password">用户密码</param>
        /// <returns>查询无结果时返回空</returns>
        public static Torvoza.Eip.Entity.RightInfo GetRightInfo(string useNo, string Password)
        {
            // Looks up the user and returns null both when no row exists and when the stored
            // Password, trimmed, differs from the given one, trimmed. The comparison is plain text
            // equality against the stored column, and Save stores EncryptEx output there, so the
            // caller has to pass the password in that stored form.
            Database db = DatabaseService.NewDatabase();
            Torvoza.Eip.Entity.RightInfo rightResult = null;

            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.Clear();
            sqlBuilder.AppendLine("SELECT A.UserNo, A.UserName, A.Password, A.OrganizationID, B.Organization, A.IsAdmin");
            sqlBuilder.AppendLine(" , A.ShutOut, A.Lock, A.LockDate");
            sqlBuilder.AppendLine("FROM [Right] A LEFT JOIN RightOrganization B ON A.OrganizationID = B.ID");
            sqlBuilder.AppendLine("WHERE A.UserNo = @UserNo");

            using (DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString()))
            {
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, useNo);
                IDataReader reader = db.ExecuteReader(cmd);
                if (reader.Read())
                {
                    if (reader["Password"].ToString().Trim() != Password.Trim())
                    {
                        reader.Close();
                        return null;
                    }

                    rightResult = new Torvoza.Eip.Entity.RightInfo();
                    // Text fields go through ConvertService and are trimmed; IsAdmin, ShutOut and
                    // Lock become booleans and LockDate becomes a DateTime.
                    rightResult.UserNo = ConvertService.ConvertToString(reader["UserNo"]).Trim();
                    rightResult.UserName = ConvertService.ConvertToString(reader["UserName"]).Trim();
                    rightResult.OrganizationID = ConvertService.ConvertToString(reader["OrganizationID"]).Trim();
                    rightResult.Organization = ConvertService.ConvertToString(reader["Organization"]).Trim();
                    rightResult.IsAdmin = ConvertService.ConvertToBool(reader["IsAdmin"]);
                    rightResult.ShutOut = ConvertService.ConvertToBool(reader["ShutOut"]);
                    rightResult.Lock = ConvertService.ConvertToBool(reader["Lock"]);
                    rightResult.LockDate = ConvertService.ConvertToDateTime(reader["LockDate"]);
                }
                // The reader is closed before returning on both the mismatch path and the normal
                // path.
                reader.Close();
                return rightResult;
            }
        }

        /// <summary>
        /// 用户是否有客户权限
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <param name="customer_ID">客户编号</param>
        /// <param name="editRight">是否是编辑权限</param>
        /// <returns></returns>
        public static bool HasRightForCustomer(string userNo, string customer_ID, bool editRight)
        {
            // Counts Customer rows with the given id for which the user has a RightCust (or, for
            // edit rights, RightCustEdit) row with either that exact id or '全部'. The customer must
            // exist in Customer even with '全部': a user holding '全部' gets true for an existing C5
            // and false for an id that is not in Customer.
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT COUNT(0) FROM Customer a");
            sqlBuilder.AppendFormat("WHERE Customer_ID=@Customer_ID AND EXISTS(SELECT 0 FROM [{0}] WHERE UserNo=@UserNo AND (Customer_ID='全部' OR Customer_ID=a.Customer_ID))",
                                    editRight ? "RightCustEdit" : "RightCust");

            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
            db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);

            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) >= 1;
        }

        /// <summary>
        /// 用户是否有仓库权限
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="editRight">是否是编辑权限</param>
        /// <returns></returns>
        public static bool HasRightForWarehouse(string userNo, string warehouse_No, bool editRight)
        {
            // Warehouse counterpart of HasRightForCustomer: the warehouse must exist in Warehouse,
            // and the user needs a RightWare or RightWareEdit row for that number or for '全部'.
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT COUNT(0) FROM Warehouse a");
            sqlBuilder.AppendFormat("WHERE Warehouse_No=@Warehouse_No AND EXISTS(SELECT 0 FROM [{0}] WHERE UserNo=@UserNo AND (Warehouse_No='全部' OR Warehouse_No=a.Warehouse_No))",
                                    editRight ? "RightWareEdit" : "RightWare");

            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
            db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
            db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);

            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) >= 1;
        }

        /// <summary>
        /// Returns every company for a null or empty channelID; otherwise the companies linked
        /// through Customer.Company_ID to the channel or to any customer below it in the
        /// ParentChannelID tree. Because of the inner joins, a company appears once per matching
        /// customer, so two customers of one company give two rows. The organization column and
        /// join are added when RepOffice has an OrganizationID column.
        /// </summary>
        public static DataSet GetCompanyByChannelID(string channelID)
        {
            StringBuilder sqlBuilder = new StringBuilder();
            bool existOrg = Generic.ExistColumn("RepOffice", "OrganizationID");

            if (string.IsNullOrEmpty(channelID))
            {
                sqlBuilder.AppendLine(string.Format("SELECT a.* {0}", existOrg ? ",RO.Organization" : ""));
                sqlBuilder.AppendLine(" FROM Company a");
                if (existOrg)
                    sqlBuilder.AppendLine(" LEFT JOIN RightOrganization RO ON a.OrganizationID = RO.ID");
            }
            else
            {
                // WITH starts the batch here, so no semicolon is needed before it; the tree is
                // built the same way as in GetAllCustListByChannel.
                sqlBuilder.AppendLine("With RootNodeCTE(Customer_id, ParentChannelID) ");
                sqlBuilder.AppendLine("As ");
                sqlBuilder.AppendLine("( ");
                sqlBuilder.AppendLine("SELECT Customer_ID, ParentChannelID FROM Customer WHERE Customer_ID = @Customer_ID");
                sqlBuilder.AppendLine("UNION ALL");
                sqlBuilder.AppendLine("SELECT ct.Customer_ID, ct.ParentChannelID FROM RootNodeCTE");
                sqlBuilder.AppendLine("     INNER JOIN Customer ct  ON RootNodeCTE.Customer_ID = ct.ParentChannelID");
                sqlBuilder.AppendLine("WHERE ct.Customer_id <> @Customer_id");
                sqlBuilder.AppendLine(") ");

                sqlBuilder.AppendLine(string.Format("SELECT a.* {0} FROM Company a", existOrg ? ",RO.Organization" : ""));
                sqlBuilder.AppendLine("     INNER JOIN Customer b ON a.Company_ID=b.Company_ID");
                sqlBuilder.AppendLine("     INNER JOIN RootNodeCTE rnc ON b.Customer_ID=rnc.Customer_ID");
                sqlBuilder.AppendLine(existOrg ? " LEFT JOIN RightOrganization RO ON a.OrganizationID = RO.ID" : "");
            }

            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
            // @Customer_ID is bound in both branches; the blank-channel query does not reference
            // it, so its value has no effect there.
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, channelID);

            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取组权限
        /// </summary>
        /// <param name="userNo">为null时返回所有组权限</param>
        /// <returns></returns>
        public static DataSet GetGroupRightByUserNo(string userNo)
        {
            // A null or empty userNo returns every GroupRight row; otherwise only the groups the
            // user belongs to through RightGroup are returned.
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT a.* FROM GroupRight a");
            if (!string.IsNullOrEmpty(userNo))
            {
                sqlBuilder.AppendLine(" WHERE EXISTS(SELECT 0 FROM RightGroup WHERE UserNo=@UserNo AND GroupID=a.GroupID)");
            }

            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
            db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);

            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取渠道代销组权限
        /// </summary>
        /// <param name="userNo">为null时返回所有渠道组权限</param>
        /// <returns></returns>
        public static DataSet GetChannelGroupByUserNo(string userNo)
        {
            // A null or empty userNo returns every ChannelGroup row; otherwise only the groups
            // linked to the user through RightChannelGroup are returned.
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT a.* FROM ChannelGroup a");
            if (!string.IsNullOrEmpty(userNo))
            {
                sqlBuilder.AppendLine(" WHERE EXISTS(SELECT 0 FROM RightChannelGroup WHERE UserNo=@UserNo AND GroupID=a.GroupID)");
            }

            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
            db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);

            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 判断子用户是否是父用户的下级渠道－(当ChannelID不存在时，返回false)
        /// </summary>
        /// <param name="userNo"></param>
        /// <param name="parentUserNo"></param>
        /// <returns></returns>
        public static bool IsChildUser(string userNo, string parentUserNo)
        {
            // Reads both users' ChannelID, trimmed and upper-cased, and returns true only when the
            // two differ, both are non-empty, and the child's channel has its ParentChannelID
            // inside the tree rooted at the parent's channel. Example: parent channel P, customer
            // X with parent P and child channel C with parent X: the CTE holds P, X and C, and C's
            // parent X is in it, so the result is true. A child whose channel equals P gives
            // false.
            Database db = DatabaseService.NewDatabase();

            string channelID_Child = string.Empty;
            string sqlStr = "SELECT ChannelID FROM [Right] WHERE UserNo=@UserNo";
            DbCommand cmd = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
            channelID_Child = ConvertService.ConvertToString(db.ExecuteScalar(cmd)).Trim().ToUpper();

            string channelID_Parent = string.Empty;
            sqlStr = "SELECT ChannelID FROM [Right] WHERE UserNo=@UserNo";
            cmd = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(cmd, "UserNo", DbType.AnsiString, parentUserNo);
            channelID_Parent = ConvertService.ConvertToString(db.ExecuteScalar(cmd)).Trim().ToUpper();
            if (channelID_Child != channelID_Parent && !string.IsNullOrEmpty(channelID_Child) && !string.IsNullOrEmpty(channelID_Parent))
            {
                // The recursion skips rows equal to the parent channel, so a row pointing back at
                // the start does not add it again. The count reads only the child's own Customer
                // row and compares its direct ParentChannelID with the tree.
                sqlStr = @"                   
                    WITH RootNodeCTE(Customer_ID, ParentChannelID)
                    AS (
                        SELECT Customer_ID, ParentChannelID FROM Customer WHERE Customer_ID = @ParentChannelID
                        UNION ALL
                        SELECT ct.Customer_ID, ct.ParentChannelID FROM RootNodeCTE
                            INNER JOIN Customer ct  ON RootNodeCTE.Customer_ID = ct.ParentChannelID
                        WHERE ct.Customer_ID <> @ParentChannelID
                    )
                    
                    SELECT COUNT(0) FROM Customer
                        WHERE Customer_ID=@Customer_ID AND ParentChannelID IN(SELECT Customer_ID FROM RootNodeCTE)            
                ";
                cmd = db.GetSqlStringCommand(sqlStr);
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, channelID_Child);
                db.AddInParameter(cmd, "ParentChannelID", DbType.AnsiString, channelID_Parent);
                return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) >= 1;
            }
            return false;
        }

        private static DataSet ReadUIModuleNetData(string userNo)
        {
            // Returns null when UIModuleNet.xml is absent, which sends SelectRightAddByUserNo to
            // the database instead. Otherwise table 0 of the XML is uploaded to a temporary table
            // and LEFT JOINed to the user's RightAdd rows, giving every module in the file with
            // flags defaulting to 0; no isVisible filter applies on this path.
            string fileName = string.Empty;
            DataSet UIModuleDS = null;
            if (AppDomain.CurrentDomain.BaseDirectory.EndsWith("\\"))
                fileName = AppDomain.CurrentDomain.BaseDirectory + "UIModuleNet.xml";
            else
                fileName = AppDomain.CurrentDomain.BaseDirectory + "\\UIModuleNet.xml";
            if (System.IO.File.Exists(fileName))
            {
                DataSet ds = new DataSet();
                // The reader settings make any DTD in the file raise an error and set no resolver,
                // so ReadXml parses the document without fetching external resources.
                XmlReaderSettings xmlSettings = new XmlReaderSettings();
                xmlSettings.DtdProcessing = DtdProcessing.Prohibit;
                xmlSettings.XmlResolver = null;
                using (XmlReader xmlReader = XmlReader.Create(fileName, xmlSettings))
                {
                    ds.ReadXml(xmlReader);
                }
                StringBuilder sqlBuilder = new StringBuilder();
                Database db = DatabaseService.NewDatabase();
                using (DbConnection dbConn = db.CreateConnection())
                {
                    dbConn.Open();
                    // The upload and the query share dbConn, which stays open until the using
                    // block ends.
                    string tempTableName = DatabaseService.DataTableToSqlTmpTable(db, dbConn, ds.Tables[0]);
                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine("SELECT  a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, a.SoftExplain,");
                    sqlBuilder.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
                    sqlBuilder.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
                    sqlBuilder.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
                    sqlBuilder.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
                    sqlBuilder.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
                    sqlBuilder.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
                    sqlBuilder.AppendLine("FROM    [" + tempTableName + "] a");
                    sqlBuilder.AppendLine("        LEFT JOIN RightAdd b ON a.ModuleID = b.ModuleID AND b.UserNo = @UserNo");
                    sqlBuilder.AppendLine("ORDER BY a.id");
                
                    DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = dbConn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    UIModuleDS = db.ExecuteDataSet(cmd);
                }
            }
            return UIModuleDS;
        }

        /// <summary>
        /// 查询出用户组织的渠道和用户信息
        /// </summary>
        /// <param name="userNo">用户名称</param>
        /// <returns>返回渠道组表 (channelTable) 和用户表 (userTable)</returns>
        public static DataSet GetChannelAndUserByOrganization(string userNo)
        {
            // Two global temporary tables named '##' plus a dash-less Guid are created on one open
            // connection, so concurrent calls get distinct tables. They are filled with channel
            // groups and users and returned together as channelTable and userTable. Each row gets
            // an ID and a PID so the caller can arrange the rows as a tree.
            StringBuilder sqlBuilder = new StringBuilder();
            DataSet ds;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection dbConn = db.CreateConnection())
            {
                dbConn.Open();
                string channelTable = "##" + Guid.NewGuid().ToString().Replace("-", "");
                bool IsRightControl = Generic.GetOptions("IsRightControl") == "1";
                // SYSTEM, or IsRightControl switched off, sees every channel group. Everyone else
                // sees only the groups of their own organization and its descendants, and the
                // user list below likewise.
                if (userNo.ToUpper() == "SYSTEM" || !IsRightControl)
                {
                    sqlBuilder.Length = 0;
                    // IDENTITY(INT,10000,1) numbers channel rows from 10000 and the user table
                    // below starts at 20000, so IDs from the two tables stay apart while there are
                    // fewer than 10000 channel rows. In this unrestricted branch PID stays 0,
                    // because no UPDATE follows.
                    sqlBuilder.AppendLine("SELECT IDENTITY(INT,10000,1) AS ID, CAST(0 AS INT) AS PID, A.GroupID, A.GroupName, A.OrganizationID, B.Organization, B.ParentID");
                    sqlBuilder.AppendLine("     INTO " + channelTable);
                    sqlBuilder.AppendLine("FROM [ChannelGroup] A ");
                    sqlBuilder.AppendLine("LEFT JOIN [RightOrganization] B ON A.OrganizationID = B.ID");
                }
                else
                {
                    sqlBuilder.Length = 0;
                    // The CTE starts at the organization on the user's [Right] row and keeps
                    // adding organizations whose ParentID is already in it, so it holds that
                    // organization and all of its descendants.
                    sqlBuilder.AppendLine(" WITH RightOrganizationCTE ");
                    sqlBuilder.AppendLine(" AS (");
                    sqlBuilder.AppendLine("     SELECT A.ID, A.Organization");
                    sqlBuilder.AppendLine("     FROM RightOrganization A ");
                    sqlBuilder.AppendLine("     WHERE EXISTS(SELECT 1 FROM [Right] B WHERE B.UserNo = @UserNo AND A.ID = B.OrganizationID)");
                    sqlBuilder.AppendLine("     UNION ALL");
                    sqlBuilder.AppendLine("     SELECT A.ID, A.Organization ");
                    sqlBuilder.AppendLine("     FROM RightOrganization A ");
                    sqlBuilder.AppendLine("     INNER JOIN RightOrganizationCTE B ON A.ParentID = B.ID");
                    sqlBuilder.AppendLine(" )");
                    sqlBuilder.AppendLine("SELECT IDENTITY(INT,10000,1) AS ID, CAST(0 AS INT) AS PID, A.GroupID, A.GroupName, A.OrganizationID, B.Organization, B.ParentID");
                    sqlBuilder.AppendLine("     INTO " + channelTable);
                    sqlBuilder.AppendLine("FROM [ChannelGroup] A ");
                    // INNER JOIN drops channel groups without a matching organization; the
                    // unrestricted branch keeps them through its LEFT JOIN.
                    sqlBuilder.AppendLine("INNER JOIN [RightOrganization] B ON A.OrganizationID = B.ID");
                    sqlBuilder.AppendLine("WHERE EXISTS(SELECT 1 FROM RightOrganizationCTE C WHERE B.ID = C.ID)");
                    sqlBuilder.AppendLine("ORDER BY B.Depth ASC ");
                    sqlBuilder.AppendLine("");
                    // PID links each row to a row of the parent organization, namely one whose
                    // OrganizationID equals this row's ParentID. Example: group G2 in organization
                    // B, whose parent is A, gets the ID of group G1's row in A. Rows whose parent
                    // organization is not in the table keep PID 0.
                    sqlBuilder.AppendLine("UPDATE A SET A.PID = B.ID ");
                    sqlBuilder.AppendLine("     FROM " + channelTable + " A ");
                    sqlBuilder.AppendLine("INNER JOIN " + channelTable + " B ON A.ParentID = B.OrganizationID");
                }

                DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                cmd.Connection = dbConn;
                cmd.ExecuteNonQuery();
                string userTable = "##" + Guid.NewGuid().ToString().Replace("-", "");
                if (userNo.ToUpper() == "SYSTEM" || !IsRightControl)
                {
                    sqlBuilder.Length = 0;
                    // User rows are numbered from 20000 and follow the same scoping and PID logic
                    // as the channel rows above.
                    sqlBuilder.AppendLine("SELECT IDENTITY(INT,20000,1) AS ID, CAST(0 AS INT) AS PID, A.UserNo, A.UserName, A.OrganizationID, B.Organization, B.ParentID");
                    sqlBuilder.AppendLine("     INTO " + userTable);
                    sqlBuilder.AppendLine("FROM [Right] A ");
                    sqlBuilder.AppendLine("LEFT JOIN [RightOrganization] B ON A.OrganizationID = B.ID");
                }
                else
                {
                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine(" WITH RightOrganizationCTE ");
                    sqlBuilder.AppendLine(" AS (");
                    sqlBuilder.AppendLine("     SELECT A.ID, A.Organization");
                    sqlBuilder.AppendLine("     FROM RightOrganization A ");
                    sqlBuilder.AppendLine("     WHERE EXISTS(SELECT 1 FROM [Right] B WHERE B.UserNo = @UserNo AND A.ID = B.OrganizationID)");
                    sqlBuilder.AppendLine("     UNION ALL");
                    sqlBuilder.AppendLine("     SELECT A.ID, A.Organization ");
                    sqlBuilder.AppendLine("     FROM RightOrganization A ");
                    sqlBuilder.AppendLine("     INNER JOIN RightOrganizationCTE B ON A.ParentID = B.ID");
                    sqlBuilder.AppendLine(" )");
                    sqlBuilder.AppendLine("SELECT IDENTITY(INT,20000,1) AS ID, CAST(0 AS INT) AS PID, A.UserNo, A.UserName, A.OrganizationID, B.Organization, B.ParentID");
                    sqlBuilder.AppendLine("     INTO " + userTable);
                    sqlBuilder.AppendLine("FROM [Right] A ");
                    sqlBuilder.AppendLine("INNER JOIN [RightOrganization] B ON A.OrganizationID = B.ID");
                    sqlBuilder.AppendLine("WHERE EXISTS(SELECT 1 FROM RightOrganizationCTE C WHERE B.ID = C.ID)");
                    sqlBuilder.AppendLine("ORDER BY B.Depth ASC");
                    sqlBuilder.AppendLine("");
                    sqlBuilder.AppendLine("UPDATE A SET A.PID = B.ID ");
                    sqlBuilder.AppendLine("     FROM " + userTable + " A ");
                    sqlBuilder.AppendLine("INNER JOIN " + userTable + " B ON A.ParentID = B.OrganizationID");
                }

                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                cmd.Connection = dbConn;
                cmd.ExecuteNonQuery();
                sqlBuilder.Length = 0;
                sqlBuilder.AppendLine("SELECT * FROM " + channelTable);
                sqlBuilder.AppendLine("SELECT * FROM " + userTable);
                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = dbConn;
                ds = db.ExecuteDataSet(cmd);
                ds.Tables[0].TableName = "channelTable";
                ds.Tables[1].TableName = "userTable";
            }
            return ds;
        }

        /// <summary>
        /// 获得用户的所有权限
        /// </summary>
        /// <param name="userNo">用户名称</param>
        /// <returns></returns>
        public static DataSet GetUserAllRight(string userNo)
        {
            // Returns one row per right table name with a HaveAllRight bit. The bit is set when
            // the user holds a '全部' row in that table, and set for every row when the user is
            // SYSTEM in any letter case. The work is done in a global temporary table named '##'
            // plus a dash-less Guid on a single connection.
            DataSet result;
            string tableName = string.Empty;
            StringBuilder sqlBuilder = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            using (DbConnection dbConn = db.CreateConnection())
            {
                dbConn.Open();

                // 构建一个全局的临时表
                tableName = "##" + Guid.NewGuid().ToString().Replace("-", "");
                sqlBuilder.Length = 0;
                sqlBuilder.AppendLine("SELECT * ");
                sqlBuilder.AppendLine("INTO " + tableName);
                sqlBuilder.AppendLine("FROM (");
                // UNION removes duplicates, so the repeated RightCust and RightCustEdit lines give
                // one row each, seven rows in total.
                sqlBuilder.AppendLine("      SELECT CAST('RightWare'     AS VARCHAR(50)) AS TableName, CAST(0 AS BIT) AS HaveAllRight");
                sqlBuilder.AppendLine("      UNION");
                sqlBuilder.AppendLine("      SELECT CAST('RightWareEdit' AS VARCHAR(50)) AS TableName, CAST(0 AS BIT) AS HaveAllRight");
                sqlBuilder.AppendLine("      UNION");
                sqlBuilder.AppendLine("      SELECT CAST('RightCust'     AS VARCHAR(50)) AS TableName, CAST(0 AS BIT) AS HaveAllRight");
                sqlBuilder.AppendLine("      UNION");
                sqlBuilder.AppendLine("      SELECT CAST('RightCust'     AS VARCHAR(50)) AS TableName, CAST(0 AS BIT) AS HaveAllRight");
                sqlBuilder.AppendLine("      UNION");
                sqlBuilder.AppendLine("      SELECT CAST('RightCustEdit' AS VARCHAR(50)) AS TableName, CAST(0 AS BIT) AS HaveAllRight");
                sqlBuilder.AppendLine("      UNION");
                sqlBuilder.AppendLine("      SELECT CAST('RightCustEdit' AS VARCHAR(50)) AS TableName, CAST(0 AS BIT) AS HaveAllRight");
                sqlBuilder.AppendLine("      UNION");
                sqlBuilder.AppendLine("      SELECT CAST('RightSupply'   AS VARCHAR(50)) AS TableName, CAST(0 AS BIT) AS HaveAllRight");
                sqlBuilder.AppendLine("      UNION");
                sqlBuilder.AppendLine("      SELECT CAST('RightCompany'  AS VARCHAR(50)) AS TableName, CAST(0 AS BIT) AS HaveAllRight");
                sqlBuilder.AppendLine("      UNION");
                sqlBuilder.AppendLine("      SELECT CAST('RightRepOffice'  AS VARCHAR(50)) AS TableName, CAST(0 AS BIT) AS HaveAllRight");
                sqlBuilder.AppendLine(") A ");
                DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = dbConn;
                cmd.ExecuteNonQuery();
                if (userNo.ToUpper() == "SYSTEM")
                {
                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine(" UPDATE A SET HaveAllRight = 1 ");
                    sqlBuilder.AppendLine(" FROM " + tableName + " A ");
                    cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = dbConn;
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // 首先查询是否有全部仓库的权限
                    sqlBuilder.Length = 0;
                    // Each UPDATE joins the flag table to a derived table that yields the table
                    // name once per '全部' row; several matches all set the same 1. Example: a
                    // RightCust row '全部' for the user sets only the RightCust row to 1.
                    sqlBuilder.AppendLine("UPDATE A SET A.HaveAllRight = 1 ");
                    sqlBuilder.AppendLine("     FROM " + tableName + " A ");
                    sqlBuilder.AppendLine("INNER JOIN (SELECT 'RightWare' AS TableName FROM RightWare B WHERE B.UserNo = @UserNo AND B.Warehouse_No = '全部') C ");
                    sqlBuilder.AppendLine("ON A.TableName = C.TableName");
                    cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = dbConn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();

                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine("UPDATE A SET A.HaveAllRight = 1 ");
                    sqlBuilder.AppendLine("     FROM " + tableName + " A ");
                    sqlBuilder.AppendLine("INNER JOIN (SELECT 'RightWareEdit' AS TableName FROM RightWareEdit B WHERE B.UserNo = @UserNo AND B.Warehouse_No = '全部') C ");
                    sqlBuilder.AppendLine("ON A.TableName = C.TableName");
                    cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = dbConn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();

                    // 查询是否有全部客户的权限
                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine("UPDATE A SET A.HaveAllRight = 1 ");
                    sqlBuilder.AppendLine("     FROM " + tableName + " A ");
                    sqlBuilder.AppendLine("INNER JOIN (SELECT 'RightCust' AS TableName FROM RightCust B WHERE B.UserNo = @UserNo AND B.Customer_ID = '全部') C ");
                    sqlBuilder.AppendLine("ON A.TableName = c.TableName");
                    cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = dbConn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();

                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine("UPDATE A SET A.HaveAllRight = 1 ");
                    sqlBuilder.AppendLine("     FROM " + tableName + " A ");
                    sqlBuilder.AppendLine("INNER JOIN (SELECT 'RightCustEdit' AS TableName FROM RightCustEdit B WHERE B.UserNo = @UserNo AND B.Customer_ID = '全部') C ");
                    sqlBuilder.AppendLine("ON A.TableName = C.TableName");
                    cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = dbConn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();

                    // 查询是否有全部供应商的权限
                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine("UPDATE A SET A.HaveAllRight = 1 ");
                    sqlBuilder.AppendLine("     FROM " + tableName + " A ");
                    sqlBuilder.AppendLine("INNER JOIN (SELECT 'RightSupply' AS TableName FROM RightSupply B WHERE B.UserNo = @UserNo AND B.Supply_No = '全部') C ");
                    sqlBuilder.AppendLine("ON A.TableName = C.TableName");
                    cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = dbConn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();

                    // 查询是否有全部公司的权限
                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine("UPDATE A SET A.HaveAllRight = 1 ");
                    sqlBuilder.AppendLine("     FROM " + tableName + " A ");
                    sqlBuilder.AppendLine("INNER JOIN (SELECT 'RightCompany' AS TableName FROM RightCompany B WHERE B.UserNo = @UserNo AND B.Company_ID = '全部') C ");
                    sqlBuilder.AppendLine("ON A.TableName = C.TableName");
                    cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = dbConn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();

                    // 查询是否有全部办事处的权限
                    sqlBuilder.Length = 0;
                    sqlBuilder.AppendLine("UPDATE A SET A.HaveAllRight = 1 ");
                    sqlBuilder.AppendLine("     FROM " + tableName + " A ");
                    sqlBuilder.AppendLine("INNER JOIN (SELECT 'RightRepOffice' AS TableName FROM RightRepOffice B WHERE B.UserNo = @UserNo AND B.RepOffice_ID = '全部') C ");
                    sqlBuilder.AppendLine("ON A.TableName = C.TableName");
                    cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = dbConn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();
                }

                // 查询出对应的结果
                sqlBuilder.Length = 0;
                // No ORDER BY is given, so the seven rows come back in whatever order the
                // temporary table returns them.
                sqlBuilder.AppendLine("SELECT * ");
                sqlBuilder.AppendLine("FROM " + tableName + " AS CheckAllRight");
                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = dbConn;
                result =  db.ExecuteDataSet(cmd);
            }
            return result;
        }

        /// <summary>
        /// 获取集合模块内部树型节点数据
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <param name="IsCompatibleMcs">是否兼容带 Eip_ 前缀的模块编号</param>
        /// <returns>获取满足条件的树型节点</returns>
        public static DataSet GetUIModuleNetByRight(string userNo, bool IsCompatibleMcs)
        {
            // Builds the module tree the user may open. First every UIModuleNet row whose ModuleID
            // starts with '_' is taken, with no visibility or right check. Then the visible
            // modules (isModule = 1) are added for which the user has at least one of AddNew,
            // Modify, DeleteRec, ReadRec or Post; AddIn alone does not qualify. Both sets go into
            // one temporary table, read ordered by DisplayIndex, or by ID where DisplayIndex is
            // NULL.
            StringBuilder sqlBuilder = new StringBuilder();
            DataSet ds;
            DbCommand cmd = null;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The temporary table is created by the SELECT ... INTO below and filled by a
                // later INSERT on the same connection, so the three commands have to run in this
                // order on conn.
                string TempTableName = DatabaseService.NewTempTableName();

                // 组合树型目录
                sqlBuilder.Length = 0;
                sqlBuilder.AppendLine(" SELECT A.ID, A.ParentID, A.Depth, A.ModuleID, A.ModuleName, A.isModule, A.isReport,");
                sqlBuilder.AppendLine("		   A.[FileName], A.Parameters, A.IsShowDialog, A.FullTypeName, A.ImageKey, A.VersionType, DisplayIndex");
                sqlBuilder.AppendLine(" INTO " + TempTableName);
                sqlBuilder.AppendLine(" FROM UIModuleNet A");
                sqlBuilder.AppendLine(" WHERE LEFT(A.ModuleID,1) = '_' ");
                

                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                sqlBuilder.Length = 0;
                sqlBuilder.AppendLine(" INSERT INTO " + TempTableName);
                sqlBuilder.AppendLine(" SELECT A.ID, A.ParentID, A.Depth, A.ModuleID, A.ModuleName, A.isModule, A.isReport,");
                sqlBuilder.AppendLine("		   A.[FileName], A.Parameters, A.IsShowDialog, A.FullTypeName, A.ImageKey, A.VersionType, DisplayIndex");
                sqlBuilder.AppendLine(" FROM UIModuleNet A");
                sqlBuilder.AppendLine(" WHERE A.isVisible = 1  AND a.isModule = 1 AND LEFT(A.ModuleID,1) <> '_'");
                // With IsCompatibleMcs, a RightAdd row counts under either 'M' or 'Eip_M' for
                // module M; otherwise only the exact ModuleID counts.
                if (IsCompatibleMcs)
                {
                    sqlBuilder.AppendLine("   AND EXISTS( SELECT 1 FROM RightAdd");
                    sqlBuilder.AppendLine("               WHERE RightAdd.UserNo = @UserNo ");
                    sqlBuilder.AppendLine("                 AND (A.ModuleID = RightAdd.ModuleID OR 'Eip_' + A.ModuleID = RightAdd.ModuleID)");
                    sqlBuilder.AppendLine("                 AND (AddNew = 1 OR Modify = 1 OR DeleteRec = 1 OR ReadRec = 1 OR Post = 1) )");
                }
                else
                {
                    sqlBuilder.AppendLine("   AND EXISTS( SELECT 1 FROM RightAdd ");
                    sqlBuilder.AppendLine("               WHERE RightAdd.UserNo = @UserNo ");
                    sqlBuilder.AppendLine("                 AND A.ModuleID = RightAdd.ModuleID");
                    sqlBuilder.AppendLine("                 AND (AddNew = 1 OR Modify = 1 OR DeleteRec = 1 OR ReadRec = 1 OR Post = 1) )");
                }
                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // Ordering example: rows with DisplayIndex 5 and 20 and a row with NULL
                // DisplayIndex and ID 12 come out as 5, 12, 20.
                cmd = db.GetSqlStringCommand("SELECT * FROM " + TempTableName + " ORDER BY ISNULL(DisplayIndex, ID)");
                cmd.Connection = conn;
                ds = db.ExecuteDataSet(cmd);
                ds.Tables[0].TableName = "UIModuleNet";
            }
            return ds;
        }

        /// <summary>
        /// 获取集合模块内部网格节点数据
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <returns>获取满足条件的模块行</returns>
        public static DataSet GetRightAddByUser(string userNo)
        {
            // The user's RightAdd rows are folded into one row per ModuleID and VersionType, with
            // each flag the MAX of its 0/1 values; rows whose six flags are all 0 are then deleted
            // and the rest returned as RightAdd. VersionType comes from a UIModuleNet row with the
            // same ModuleID, or, failing that, from one whose 'Eip_' + ModuleID matches.
            StringBuilder sqlBuilder = new StringBuilder();
            DataSet ds;
            DbCommand cmd = null;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                string TempTableName = DatabaseService.NewTempTableName();
                sqlBuilder.Length = 0;
                sqlBuilder.AppendLine(" SELECT A.ModuleID, ISNULL(B.VersionType, C.VersionType) As VersionType, ");
                sqlBuilder.AppendLine("		   MAX( CAST( ISNULL(A.AddNew, 0) AS INT) ) AS AddNew,");
                sqlBuilder.AppendLine("        MAX( CAST( ISNULL(A.Modify, 0) AS INT) ) AS MODIFY,");
                sqlBuilder.AppendLine("        MAX( CAST( ISNULL(A.DeleteRec, 0) AS INT) ) AS DeleteRec,");
                sqlBuilder.AppendLine("        MAX( CAST( ISNULL(A.ReadRec, 0) AS INT) ) AS ReadRec,");
                sqlBuilder.AppendLine("        MAX( CAST( ISNULL(A.Post, 0) AS INT) ) AS Post,");
                sqlBuilder.AppendLine("        MAX( CAST( ISNULL(A.AddIn, 0) AS INT) ) AS AddIn");
                sqlBuilder.AppendLine(" INTO " + TempTableName);
                sqlBuilder.AppendLine(" FROM RightAdd A ");
                sqlBuilder.AppendLine("      LEFT JOIN UIModuleNet B ON A.ModuleID = B.ModuleID");
                sqlBuilder.AppendLine("      LEFT JOIN UIModuleNet C ON A.ModuleID = ('Eip_' + C.ModuleID)");
                sqlBuilder.AppendLine(" WHERE A.UserNo = @UserNo");
                sqlBuilder.AppendLine(" GROUP BY A.ModuleID, ISNULL(B.VersionType, C.VersionType)");
                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, userNo);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                sqlBuilder.Length = 0;
                // Example: two RightAdd rows for module M with ReadRec 0 and 1 give one row with
                // ReadRec 1, which survives this delete; a module whose rows are all 0 is removed.
                // Unlike GetUIModuleNetByRight, AddIn alone keeps a row here.
                sqlBuilder.AppendLine(" DELETE FROM [" + TempTableName + "]");
                sqlBuilder.AppendLine(" WHERE AddNew = 0 AND MODIFY = 0 AND DeleteRec = 0 AND ReadRec = 0 AND Post = 0 AND AddIn = 0");
                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                cmd = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", TempTableName));
                cmd.Connection = conn;
                ds = db.ExecuteDataSet(cmd);
                ds.Tables[0].TableName = "RightAdd";
            }
            return ds;
        }

        /// <summary>
        /// 更新用户锁状态。ExpandString = "CLEAN" 表示解除锁定状态
        /// </summary>
        /// <param name="UserNo"></param>
        /// <param name="LockDateTime"></param>
        /// <param name="ExpandString"></param>
        /// <returns></returns>
        public static bool LockUser(string UserNo, DateTime LockDateTime, string ExpandString)
        {
            // ExpandString equal to "CLEAN", in exactly that case, clears Lock and LockDate; any
            // other value, including null, sets Lock = 1 and stores LockDateTime as the lock date.
            // The method returns true whenever it does not throw, even when no row matches UserNo.
            StringBuilder sqlBuilder = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                if (ExpandString == "CLEAN")
                {
                    sqlBuilder.Clear();
                    sqlBuilder.AppendLine("UPDATE [Right] SET Lock = 0 ");
                    sqlBuilder.AppendLine("     ,LockDate = NULL ");
                    sqlBuilder.AppendLine("WHERE UserNo = @UserNo ");

                    DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, UserNo);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    sqlBuilder.Clear();
                    sqlBuilder.AppendLine("UPDATE [Right] SET Lock = 1, LockDate = @LockDate ");
                    sqlBuilder.AppendLine("WHERE UserNo = @UserNo ");

                    DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "@LockDate", DbType.DateTime, LockDateTime);
                    db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, UserNo);
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }

        /// <summary>
        /// 根据企业微信ID获取用户及权限信息
        /// </summary>
        /// <param name="WxWorkID">企业微信ID</param>
        /// <returns>获取满足条件集合信息</returns>
        public static DataSet GetUserByWxWorkID(string WxWorkID)
        {
            // Returns every [Right] row linked to the given WechatUserId through
            // Right_WechatUserId, with all columns. Rows are ordered by ShutOut and then Lock,
            // ascending, so rows with NULL or 0 in those columns come before rows with 1.
            StringBuilder sqlBuilder = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                sqlBuilder.Clear();
                sqlBuilder.AppendLine(" SELECT A.* ");
                sqlBuilder.AppendLine(" FROM [Right] A ");
                sqlBuilder.AppendLine(" INNER JOIN [Right_WechatUserId] B ON A.UserNo = B.UserNo ");
                sqlBuilder.AppendLine(" WHERE B.WechatUserId = @WechatUserId ");
                sqlBuilder.AppendLine(" ORDER BY A.ShutOut, A.Lock ");

                DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = conn;
                db.AddInParameter(cmd, "@WechatUserId", DbType.AnsiString, WxWorkID);
                return db.ExecuteDataSet(cmd);
            }
        }

        /// <summary>
        /// 保存用户与企业微信ID的关联，并获取用户及权限信息
        /// </summary>
        /// <param name="UserNo">老版ERP用户编号</param>
        /// <param name="WxWorkID">企业微信ID</param>
        /// <returns>获取满足条件集合信息</returns>
        public static DataSet SaveUserAndWxWorkID(string UserNo, string WxWorkID)
        {
            // Links a WechatUserId to a user and returns the linked row. The INSERT adds a link
            // only when UserNo exists in [Right] and the WechatUserId is not yet linked to any
            // user, so through this method one id maps to at most one user. Example: if the id is
            // already linked to U2 and U1 is passed, nothing is inserted and the query below
            // returns no rows; passing U2 again returns U2's row.
            StringBuilder sqlBuilder = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // 将企业微信ID与正常用户进行匹配
                sqlBuilder.Clear();
                sqlBuilder.AppendLine(" INSERT INTO [Right_WechatUserId] (UserNo, WechatUserId) ");
                sqlBuilder.AppendLine(" SELECT UserNo, @WechatUserId ");
                sqlBuilder.AppendLine(" FROM [Right] A ");
                sqlBuilder.AppendLine(" WHERE A.UserNo = @UserNo ");
                sqlBuilder.AppendLine("     AND NOT EXISTS (SELECT 1 FROM [Right_WechatUserId] CA WHERE CA.WechatUserId = @WechatUserId) ");

                DbCommand cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = conn;
                db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, UserNo);
                db.AddInParameter(cmd, "@WechatUserId", DbType.AnsiString, WxWorkID);
                cmd.ExecuteNonQuery();

                // 查询出匹配的用户及权限信息
                sqlBuilder.Clear();
                sqlBuilder.AppendLine(" SELECT A.* ");
                sqlBuilder.AppendLine(" FROM [Right] A ");
                sqlBuilder.AppendLine(" INNER JOIN [Right_WechatUserId] B ON A.UserNo = B.UserNo ");
                sqlBuilder.AppendLine(" WHERE B.WechatUserId = @WechatUserId ");
                sqlBuilder.AppendLine("     AND A.UserNo = @UserNo ");

                cmd = db.GetSqlStringCommand(sqlBuilder.ToString());
                cmd.Connection = conn;
                db.AddInParameter(cmd, "@UserNo", DbType.AnsiString, UserNo);
                db.AddInParameter(cmd, "@WechatUserId", DbType.AnsiString, WxWorkID);
                return db.ExecuteDataSet(cmd);
            }
        }
    }
}
