/*
 * Reads and writes permission groups: the group header in GroupRight, its per-module flags in
 * GroupRightAdd, and the user memberships in RightGroup. All of it runs as parameterised SQL text
 * through DataAccess or an Enterprise Library Database. The SelectRightAddByGroupID overloads
 * build a module tree with six flag columns. They take the module list from UIModuleNet.xml
 * through ReadUIModuleNetData when that file exists, and from the UIModuleNet table otherwise,
 * then trim it by a version code or by report rules. Save rewrites a group in one transaction and
 * recomputes RightAdd for every member by OR-ing the flags of all of that member's groups. Find
 * builds its WHERE clause from ID/DATA condition rows and can limit results to an organisation
 * subtree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Xml;
using Dorvitec.DB;
using Torvoza.Core;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Dorvitec.Business
{
    /// <summary>
    /// 用户组信息
    /// </summary>
    public class RightGroupBusiness
    {
        /// <summary>
        /// 判断用户组是否有用户
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        public static bool IsContainsUser(string groupID)
        {
            // Counts membership rows in RightGroup for the group, so the result is true as soon as
            // one user is assigned. It stays false when the scalar comes back as DBNull.
            bool bResult = false;
            StringBuilder commandText = new StringBuilder();
            commandText.AppendLine("SELECT  COUNT(1)");
            commandText.AppendLine("FROM    RightGroup");
            commandText.AppendLine("WHERE   GroupID = @GroupID");
            DataAccess dataAccess = new DataAccess();
            IDataParameter[] parameter = new IDataParameter[1];
            // The value is bound by name to @GroupID in the text, so the group ID is never spliced
            // into the SQL string itself.
            parameter[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.cnVarChar);
            parameter[0].Value = groupID;

            DataAccess.CommandStruct cmdStructSave = new DataAccess.CommandStruct();
            cmdStructSave.CommandText = commandText.ToString();
            cmdStructSave.CommandType = CommandType.Text;
            cmdStructSave.Parameters = parameter;
            // ExecuteScalar returns the first column of the first row. The COUNT is turned into
            // text and parsed back, so a count of 3 becomes "3", then 3, and 3 > 0 gives true.
            object objTemp = dataAccess.ExecuteScalar(cmdStructSave);
            if (objTemp.GetType() != typeof(DBNull))
            {
                bResult = int.Parse(objTemp.ToString()) > 0;
            }
            return bResult;
        }

        /// <summary>
        /// 判断用户组权限的记录是否存在
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        public static bool Exists(string groupID)
        {
            // Same pattern as IsContainsUser, but it counts GroupRight header rows. It tells
            // whether the group itself has been saved, not whether it has members.
            bool bResult = false;
            StringBuilder commandText = new StringBuilder();
            commandText.AppendLine("SELECT  COUNT(1)");
            commandText.AppendLine("FROM    GroupRight");
            commandText.AppendLine("WHERE   GroupID = @GroupID");
            DataAccess dataAccess = new DataAccess();
            IDataParameter[] parameter = new IDataParameter[1];
            parameter[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.cnVarChar);
            parameter[0].Value = groupID;

            DataAccess.CommandStruct cmdStructSave = new DataAccess.CommandStruct();
            cmdStructSave.CommandText = commandText.ToString();
            cmdStructSave.CommandType = CommandType.Text;
            cmdStructSave.Parameters = parameter;
            object objTemp = dataAccess.ExecuteScalar(cmdStructSave);
            if (objTemp.GetType() != typeof(DBNull))
            {
                bResult = int.Parse(objTemp.ToString()) > 0;
            }
            return bResult;
        }

        /// <summary>
        /// 获取权限组信息。
        /// </summary>
        /// <param name="dsFindCondition">查询条件</param>
        /// <returns>返回权限组信息</returns>
        public static DataSet Find(DataSet dsFindCondition)
        {
            // IsRightControl is read once per call from the option store. Only the exact string
            // "1" turns on the organisation filter in the __userno case.
            Database helper = DatabaseService.NewDatabase();
            bool IsRightControl = Generic.GetOptions("IsRightControl") == "1";
            using (DbConnection cn = helper.CreateConnection())
            {
                cn.Open();
                StringBuilder sbJoin = new StringBuilder();
                StringBuilder sbWhere = new StringBuilder();
                // WHERE 1=1 lets every condition added below start with AND, whatever order the
                // condition rows arrive in, and still gives valid SQL when no condition applies.
                sbWhere.AppendLine("SELECT * FROM GroupRight");
                sbWhere.AppendLine("WHERE 1=1");

                // The command is created early so parameters can be attached while the conditions
                // are parsed. Its text is replaced before execution, and the attached parameters
                // stay on the command object.
                DbCommand cmd = helper.GetSqlStringCommand(sbWhere.ToString());
                // A null condition set, or one with no tables, gives an unfiltered SELECT of every
                // group. Only the first table is read: each row names a field in its ID column and
                // holds the value in DATA.
                if (dsFindCondition != null && dsFindCondition.Tables.Count >= 1)
                {
                    foreach (DataRow row in dsFindCondition.Tables[0].Rows)
                    {
                        // Field names are lower-cased, so "GroupID", "GROUPID" and "groupid" reach
                        // the same case. Any other ID falls through the switch and is ignored.
                        string fieldName = row["ID"].ToString().ToLower();
                        object value = row["DATA"];

                        switch (fieldName)
                        {
                            // The SYSTEM user gets no organization filter. Other users are limited
                            // to groups of their own organization and those below it, but
                            // only when the IsRightControl option is "1".
                            case "__userno":
                                if (value.ToString() != "SYSTEM")
                                {
                                    // Looks up the user's OrganizationID. When the user has no
                                    // row, no organisation filter is added and every group stays
                                    // in the result.
                                    DataTable dtRightTemp = RightBusiness.SelectData(value.ToString(), "OrganizationID").Tables[0];
                                    if (dtRightTemp.Rows.Count >= 1)
                                    {
                                        // ConvertToGuid turns the first column of the first row
                                        // into the Guid that is later bound as @ID.
                                        Guid OrganizationID = ConvertService.ConvertToGuid(dtRightTemp.Rows[0][0]);
                                        if (!string.IsNullOrEmpty(OrganizationID.ToString()) && value.ToString() != "SYSTEM" && IsRightControl)
                                        {
                                            // The CTE goes into sbJoin because it must come before
                                            // the SELECT. It is put in front of sbWhere when the
                                            // final text is built. It collects the organisation
                                            // and all of its descendants; the root is excluded
                                            // from the recursive step so that it cannot loop.
                                            sbJoin.AppendLine("With RootNodeCTE(id, ParentID) ");
                                            sbJoin.AppendLine("As ( ");
                                            sbJoin.AppendLine("    SELECT id, ParentID FROM RightOrganization WHERE ID = @ID");
                                            sbJoin.AppendLine("    UNION ALL");
                                            sbJoin.AppendLine("    SELECT ct.id, ct.ParentID FROM RootNodeCTE");
                                            sbJoin.AppendLine("         INNER JOIN RightOrganization ct  ON RootNodeCTE.id = ct.ParentID");
                                            sbJoin.AppendLine("    WHERE ct.id <> @ID");
                                            sbJoin.AppendLine("    )");
                                            sbWhere.AppendLine("     AND OrganizationID IN (SELECT id FROM RootNodeCTE)");
                                            // The Guid goes in as a typed parameter named ID,
                                            // matching @ID in both the anchor and the recursive
                                            // part of the CTE.
                                            helper.AddInParameter(cmd, "ID", DbType.Guid, OrganizationID);
                                        }
                                    }
                                }
                                break;
                            case "groupid":
                                // Both text filters are substring matches. A DATA value of " G01 "
                                // is trimmed and wrapped as "%G01%", which matches G01, XG01 or
                                // G012.
                                sbWhere.AppendLine(" AND GroupID LIKE @GroupID");
                                helper.AddInParameter(cmd, "GroupID", DbType.String, "%" + value.ToString().Trim() + "%");
                                break;
                            case "groupname":
                                sbWhere.AppendLine(" AND GroupName LIKE @GroupName");
                                helper.AddInParameter(cmd, "GroupName", DbType.String, "%" + value.ToString().Trim() + "%");
                                break;
                        }
                    }
                }

                // The CTE text is placed in front of the SELECT. With a filter the command reads
                // "With RootNodeCTE ... ) SELECT * FROM GroupRight WHERE 1=1 AND OrganizationID IN
                // (...)"; without one, sbJoin is empty and only the SELECT remains.
                cmd.CommandText = sbJoin.ToString() + sbWhere.ToString();
                // The command runs on the connection opened above, which the using block disposes
                // once the data set is filled and returned.
                cmd.Connection = cn;
                DataSet ds = helper.ExecuteDataSet(cmd);
                // The first result table is renamed to "GroupRight", whatever name the fill gave
                // it, so callers can address it by that name.
                ds.Tables[0].TableName = "GroupRight";

                return ds;
            }
        }

        /// <summary>
        /// 按权限组ID获取权限组的详细信息
        /// </summary>
        /// <param name="groupID">权限组ID</param>
        /// <returns>返回权限组的详细信息</returns>
        public static DataSet SelectByGroupID(string groupID)
        {
            DataAccess dal = new DataAccess();
            IDataParameter[] parameters = new IDataParameter[1];
            parameters[0] = dal.AddParameter("@GroupID", DataAccess.DataType.cnVarChar);
            parameters[0].Value = groupID;
            DataAccess.CommandStruct cmdStruct = new DataAccess.CommandStruct();
            // Left joins keep the group row even when its ChannelID has no Customer match or its
            // OrganizationID has no RightOrganization match; ChannelAbbrev and Organization then
            // come back null.
            cmdStruct.CommandText = @"SELECT a.*,ct.Abbrev ChannelAbbrev,rot.Organization FROM GroupRight a
                                    LEFT JOIN Customer ct ON a.ChannelID=ct.Customer_ID
                                    LEFT JOIN RightOrganization rot ON a.OrganizationID = rot.ID
                                    WHERE a.GroupID = @GroupID";
            cmdStruct.CommandType = CommandType.Text;
            cmdStruct.Parameters = parameters;
            DataSet ds = dal.ExecuteQueryDataSet(cmdStruct);
            ds.Tables[0].TableName = "GroupRight";
            return ds;
        }

        /// <summary>
        /// 按权限组ID及模块权限获取权限组权限数据集
        /// </summary>
        /// <param name="userNo">用户ID</param>
        /// <param name="groupID">权限组ID</param>
        /// <returns>返回权限组权限数据集</returns>
        public static DataSet SelectRightAddByGroupID(string userNo, string groupID, string version)
        {
            #region SQL
            StringBuilder strbSQL = new StringBuilder();
            // A non-null result means UIModuleNet.xml exists and was joined with this group's
            // flags. In that case userNo plays no part, and no module is hidden for lack of user
            // rights.
            DataSet ds = ReadUIModuleNetData(groupID);
            if (ds == null)
            {
                // The temp table collects the modules the result may show. It holds every ModuleID
                // starting with an underscore, plus modules where this user's RightAdd row has
                // AddNew, Modify, DeleteRec, ReadRec or Post set. AddIn alone does not admit a
                // module.
                string TmpModuleIDTable = DatabaseService.NewTempTableName();
                strbSQL.Length = 0;
                strbSQL.AppendLine(" SELECT DISTINCT ModuleID");
                strbSQL.AppendLine(" INTO " + TmpModuleIDTable);
                strbSQL.AppendLine(" FROM UIModuleNet A ");
                strbSQL.AppendLine(" WHERE LEFT(ModuleID,1) = '_'");
                strbSQL.AppendLine();
                strbSQL.AppendLine(" INSERT INTO " + TmpModuleIDTable + "( ModuleID )");
                strbSQL.AppendLine(" SELECT DISTINCT A.ModuleID");
                strbSQL.AppendLine(" FROM UIModuleNet A INNER JOIN RightAdd B ON A.ModuleID = B.ModuleID");
                strbSQL.AppendLine(" WHERE B.UserNo = @UserNo ");
                strbSQL.AppendLine("   AND (B.AddNew = 1 OR B.Modify = 1 OR B.DeleteRec = 1 OR B.ReadRec = 1 OR B.Post = 1)");
                strbSQL.AppendLine();
                // ISNULL turns a missing GroupRightAdd row into bit 0, so every flag column is
                // non-null. SoftExplain is cast to VARCHAR(1000) here and dropped from the table
                // before the method returns.
                strbSQL.AppendLine("SELECT  a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, CAST(a.SoftExplain AS VARCHAR(1000)) AS SoftExplain, ");
                strbSQL.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
                strbSQL.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
                strbSQL.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
                strbSQL.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
                strbSQL.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
                strbSQL.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
                strbSQL.AppendLine("FROM    UIModuleNet a");
                // The GroupID test sits in the join, not in the WHERE clause. Modules the group
                // has no row for therefore still appear with all flags 0 instead of being filtered
                // out.
                strbSQL.AppendLine("        LEFT JOIN GroupRightAdd b ON a.ModuleID = b.ModuleID AND b.GroupID = @GroupID");
                strbSQL.AppendLine("WHERE   a.isVisible = 1");
                // EXISTS limits the visible modules to the set built by the first two statements.
                // All three statements are sent as one command text, so the temp table is filled
                // before this SELECT reads it.
                strbSQL.AppendLine("  AND EXISTS( SELECT 1 FROM [" + TmpModuleIDTable + "] WHERE a.ModuleID = ModuleID)");
                strbSQL.AppendLine("ORDER BY a.id");
                DataAccess dll = new DataAccess();
                IDataParameter[] Param = new IDataParameter[2];
                Param[0] = dll.AddParameter("@GroupID", DataAccess.DataType.cnVarChar);
                Param[0].Value = groupID;
                Param[1] = dll.AddParameter("@UserNo", DataAccess.DataType.cnVarChar);
                Param[1].Value = userNo;
                DataAccess.CommandStruct cmdQury = new DataAccess.CommandStruct();
                cmdQury.CommandText = strbSQL.ToString();
                cmdQury.CommandType = CommandType.Text;
                cmdQury.Parameters = Param;
                ds = dll.ExecuteQueryDataSet(cmdQury);
            }
            // Both the XML branch and the table branch produce a table with a SoftExplain column,
            // so the column removal below works either way.
            DataTable dtSource = ds.Tables[0];
            dtSource.TableName = "GroupRightAdd";
            #endregion

            // version must not be null. It is compared upper-cased, so "vip" and "VIP" behave
            // alike. The A01, W01, M01 and KB cases pass the same upper-cased code that the
            // default case would.
            switch (version.ToUpper())
            {
                case "A01": Generic.FilterUIModule(dtSource, "A01"); break;
                case "W01": Generic.FilterUIModule(dtSource, "W01"); break;
                case "M01": Generic.FilterUIModule(dtSource, "M01"); break;
                case "EIP"://EIP的模块权限包含所有的模块列表，不需要进行任何过滤。
                    break;
                case "KB": Generic.FilterUIModule(dtSource, "KB"); break;
                case "VIP":
                    {
                        // VIP keeps only these modules and removes every other row, including
                        // underscore-prefixed ones other than "_Right". Matching uses string
                        // equality, so it is case-sensitive.
                        ArrayList alVIP = new ArrayList();
                        alVIP.Add("PosVIP");
                        alVIP.Add("VIPIntegralExchange");
                        alVIP.Add("VipAddIntegral");
                        alVIP.Add("VIPIntegralHis");
                        alVIP.Add("VIPAmountHis");
                        alVIP.Add("VipIntegralPolicy");
                        alVIP.Add("AddValuePolicy");
                        alVIP.Add("VipGrade");
                        alVIP.Add("IntegralAmount");
                        alVIP.Add("_Right");
                        alVIP.Add("GroupRight");
                        alVIP.Add("ChannelGroupRight");
                        alVIP.Add("SRight");
                        alVIP.Add("RetailPayment");
                        alVIP.Add("Spromo");
                        // Walking from the last row down means RemoveAt never shifts a row that
                        // has not been checked yet. With five rows, removing index 3 leaves
                        // indexes 0 to 2 where they were.
                        for (int i = dtSource.Rows.Count - 1; i >= 0; i--)
                        {
                            if (alVIP.Contains(dtSource.Rows[i]["ModuleID"].ToString())) { }
                            else
                                dtSource.Rows.RemoveAt(i);
                        }
                    }
                    break;
                case "D05":
                    {
                        // D05 works the other way round: the listed modules are removed and all
                        // others are kept.
                        ArrayList alSalesFile = new ArrayList();
                        alSalesFile.Add("Abase");
                        alSalesFile.Add("Agoods");
                        alSalesFile.Add("Abarcode");
                        alSalesFile.Add("ASupply");
                        alSalesFile.Add("Mod_Option");
                        alSalesFile.Add("SSizeRef");
                        for (int i = dtSource.Rows.Count - 1; i >= 0; i--)
                        {
                            if (alSalesFile.Contains(dtSource.Rows[i]["ModuleID"].ToString())) dtSource.Rows.RemoveAt(i);
                        }
                    }
                    break;
                case "D01":
                case "POS":
                    {
                        // D01 and POS share one list of modules to remove; all other rows stay.
                        // The comparison is case-sensitive, as in the VIP list.
                        ArrayList aRetail = new ArrayList();
                        aRetail.Add("VIPIntegralHis");
                        aRetail.Add("VsAmountHis");
                        aRetail.Add("VipAmountHis");
                        aRetail.Add("VipIntegralPolicy");
                        aRetail.Add("AddValuePolicy");
                        aRetail.Add("VipGrade");
                        for (int i = dtSource.Rows.Count - 1; i >= 0; i--)
                        {
                            if (aRetail.Contains(dtSource.Rows[i]["ModuleID"].ToString())) dtSource.Rows.RemoveAt(i);
                        }
                    }
                    break;
                default: Generic.FilterUIModule(dtSource, version.ToUpper()); break;
            }
            // SoftExplain is removed here for every version, including EIP. AcceptChanges then
            // marks the remaining rows Unchanged, so a caller's later GetChanges sees only its own
            // edits.
            dtSource.Columns.Remove("SoftExplain");
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 按权限组ID及版本获取权限组权限数据集
        /// </summary>
        /// <param name="groupID">权限组ID</param>
        /// <returns>返回权限组权限数据集</returns>
        public static DataSet SelectRightAddByGroupID(string groupID, string version)
        {
            #region SQL
            StringBuilder strbSQL = new StringBuilder();
            // Same source choice as the three-argument overload. When the file is missing, the
            // table query has no per-user restriction: every visible module is listed with this
            // group's flags.
            DataSet ds = ReadUIModuleNetData(groupID);
            if (ds == null)
            {
                strbSQL.AppendLine("SELECT  a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, CAST(a.SoftExplain AS VARCHAR(1000)) AS SoftExplain, ");
                strbSQL.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
                strbSQL.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
                strbSQL.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
                strbSQL.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
                strbSQL.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
                strbSQL.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
                strbSQL.AppendLine("FROM    UIModuleNet a");
                strbSQL.AppendLine("        LEFT JOIN GroupRightAdd b ON a.ModuleID = b.ModuleID AND b.GroupID = @GroupID");
                strbSQL.AppendLine("WHERE   a.isVisible = 1");
                strbSQL.AppendLine("ORDER BY a.id");
                DataAccess dll = new DataAccess();
                IDataParameter[] Param = new IDataParameter[1];
                Param[0] = dll.AddParameter("@GroupID", DataAccess.DataType.cnVarChar);
                Param[0].Value = groupID;
                DataAccess.CommandStruct cmdQury = new DataAccess.CommandStruct();
                cmdQury.CommandText = strbSQL.ToString();
                cmdQury.CommandType = CommandType.Text;
                cmdQury.Parameters = Param;
                ds = dll.ExecuteQueryDataSet(cmdQury);
            }
            DataTable dtSource = ds.Tables[0];
            dtSource.TableName = "GroupRightAdd";
            #endregion

            // Version handling matches the three-argument overload case for case, with the same
            // lists and the same case-sensitive matching.
            switch (version.ToUpper())
            {
                case "A01": Generic.FilterUIModule(dtSource, "A01"); break;
                case "W01": Generic.FilterUIModule(dtSource, "W01"); break;
                case "M01": Generic.FilterUIModule(dtSource, "M01"); break;
                case "EIP"://EIP的模块权限包含所有的模块列表，不需要进行任何过滤。
                    break;
                case "KB": Generic.FilterUIModule(dtSource, "KB"); break;
                case "VIP":
                    {
                        ArrayList alVIP = new ArrayList();
                        alVIP.Add("PosVIP");
                        alVIP.Add("VIPIntegralExchange");
                        alVIP.Add("VipAddIntegral");
                        alVIP.Add("VIPIntegralHis");
                        alVIP.Add("VIPAmountHis");
                        alVIP.Add("VipIntegralPolicy");
                        alVIP.Add("AddValuePolicy");
                        alVIP.Add("VipGrade");
                        alVIP.Add("IntegralAmount");
                        alVIP.Add("_Right");
                        alVIP.Add("GroupRight");
                        alVIP.Add("ChannelGroupRight");
                        alVIP.Add("SRight");
                        alVIP.Add("RetailPayment");
                        alVIP.Add("Spromo");
                        for (int i = dtSource.Rows.Count - 1; i >= 0; i--)
                        {
                            if (alVIP.Contains(dtSource.Rows[i]["ModuleID"].ToString())) { }
                            else
                                dtSource.Rows.RemoveAt(i);
                        }
                    }
                    break;
                case "D05":
                    {
                        ArrayList alSalesFile = new ArrayList();
                        alSalesFile.Add("Abase");
                        alSalesFile.Add("Agoods");
                        alSalesFile.Add("Abarcode");
                        alSalesFile.Add("ASupply");
                        alSalesFile.Add("Mod_Option");
                        alSalesFile.Add("SSizeRef");
                        for (int i = dtSource.Rows.Count - 1; i >= 0; i--)
                        {
                            if (alSalesFile.Contains(dtSource.Rows[i]["ModuleID"].ToString())) dtSource.Rows.RemoveAt(i);
                        }
                    }
                    break;
                case "D01":
                case "POS":
                    {
                        ArrayList aRetail = new ArrayList();
                        aRetail.Add("VIPIntegralHis");
                        aRetail.Add("VsAmountHis");
                        aRetail.Add("VipAmountHis");
                        aRetail.Add("VipIntegralPolicy");
                        aRetail.Add("AddValuePolicy");
                        aRetail.Add("VipGrade");
                        for (int i = dtSource.Rows.Count - 1; i >= 0; i--)
                        {
                            if (aRetail.Contains(dtSource.Rows[i]["ModuleID"].ToString())) dtSource.Rows.RemoveAt(i);
                        }
                    }
                    break;
                default: Generic.FilterUIModule(dtSource, version.ToUpper()); break;
            }
            dtSource.Columns.Remove("SoftExplain");
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 按权限组ID获取权限组权限数据集
        /// </summary>
        /// <param name="groupID">权限组ID</param>
        /// <returns>返回权限组权限数据集</returns>
        public static DataSet SelectRightAddByGroupID(string groupID)
        {
            #region SQL
            // This overload always reads the UIModuleNet table, with no XML lookup. It applies
            // report rules instead of a version filter.
            StringBuilder strbSQL = new StringBuilder();
            strbSQL.AppendLine("SELECT  a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, CAST(a.SoftExplain AS VARCHAR(1000)) AS SoftExplain, ");
            strbSQL.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
            strbSQL.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
            strbSQL.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
            strbSQL.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
            strbSQL.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
            strbSQL.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
            strbSQL.AppendLine("FROM    UIModuleNet a");
            strbSQL.AppendLine("        LEFT JOIN GroupRightAdd b ON a.ModuleID = b.ModuleID AND b.GroupID = @GroupID");
            strbSQL.AppendLine("WHERE   a.isVisible = 1");
            strbSQL.AppendLine("ORDER BY a.id");
            DataAccess dll = new DataAccess();
            IDataParameter[] Param = new IDataParameter[1];
            Param[0] = dll.AddParameter("@GroupID", DataAccess.DataType.cnVarChar);
            Param[0].Value = groupID;
            DataAccess.CommandStruct cmdQury = new DataAccess.CommandStruct();
            cmdQury.CommandText = strbSQL.ToString();
            cmdQury.CommandType = CommandType.Text;
            cmdQury.Parameters = Param;
            DataSet ds = dll.ExecuteQueryDataSet(cmdQury);
            DataTable dtSource = ds.Tables[0];
            dtSource.TableName = "GroupRightAdd";
            #endregion

            // SoftExplain is dropped before filtering. The RowFilter and Select expressions below
            // use only isReport, ModuleID, ID and ParentID.
            dtSource.Columns.Remove("SoftExplain");

            //处理报表过滤
            List<string> lstReportModule = Generic.GetReportModuleList();
            DataView dvReports = dtSource.DefaultView;
            // The filter narrows the table's default view to report rows. Row.Delete drops a row
            // from this view at once, so the loop runs backward to keep the indexes it has not
            // visited valid.
            dvReports.RowFilter = "isReport=1";
            for (int i = dvReports.Count - 1; i >= 0; i--)
            {
                DataRow row = dvReports[i].Row;
                string strModuleID = Dorvitec.Commons.Convert.ConvertToString(row["ModuleID"]);
                // Report rows whose ModuleID starts with an underscore always survive this first
                // pass. The second pass decides whether they still have children.
                if (strModuleID.StartsWith("_"))
                {
                    continue;
                }
                else
                {
                    // A report listed in lstReportModule is kept as is.
                    if (lstReportModule.Contains(strModuleID))
                    {
                        continue;
                    }
                    else
                    {
                        // nParentID is read from the ID column, not ParentID. Rows with an ID from
                        // 55000 up to 109999 are kept whatever their ModuleID.
                        int nParentID = Dorvitec.Commons.Convert.ConvertToInt(row["ID"]);
                        if (nParentID >= 55000 && nParentID < 110000)
                        {
                            continue;
                        }
                        else
                        {
                            // Delete only marks the row as Deleted. It leaves the table at
                            // AcceptChanges below.
                            row.Delete();
                        }
                    }
                }
            }
            //处理没有子节点的报表目录
            dvReports.RowFilter = "isReport=1 AND ModuleID LIKE '[_]%'";
            for (int i = dvReports.Count - 1; i >= 0; i--)
            {
                DataRow row = dvReports[i].Row;
                int nID = Dorvitec.Commons.Convert.ConvertToInt(row["ID"]);
                // Select skips rows already marked Deleted. A folder whose children were all
                // removed in the first pass finds no child: a folder with ID 120 and only deleted
                // children gives Length 0 and is deleted too.
                if (dtSource.Select(string.Format("ParentID={0}", nID)).Length == 0)
                    row.Delete();
            }
            // AcceptChanges turns the Deleted marks into real removals. Before it, deleted rows
            // are still in the table and reading their values throws.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 保存权限组信息
        /// </summary>
        /// <param name="dsGroupRight">权限组信息</param>
        /// <param name="dsGroupRightAdd">权限组详细权限信息</param>
        /// <param name="groupID">权限组ID</param>
        public static void Save(DataSet dsGroupRight, DataSet dsGroupRightAdd, string groupID)
        {
            DataAccess dll = new DataAccess();
            // ManualConnection stays true until the finally block, which closes dll and resets the
            // flag. dll.Connection is the connection the transaction below is opened on.
            dll.ManualConnection = true;
            bool inTransaction = false;
            IDbTransaction transaction = null;
            StringBuilder sqlCommand = new StringBuilder();

            // OrganizationID is copied into GroupRight only when that column exists, so the same
            // statement works with and without it.
            bool existOrganizationID = Generic.ExistColumn("GroupRight", "OrganizationID");

            // AcceptChanges drops rows marked Deleted and commits the rest, so only current rows
            // are handed on to be copied.
            dsGroupRight.AcceptChanges();
            dsGroupRightAdd.AcceptChanges();
            DataTable dtGroupRight = dsGroupRight.Tables[0];
            DataTable dtGroupRightAdd = dsGroupRightAdd.Tables[0];

            // Each call returns a table name that the SQL below reads FROM. The incoming rows' own
            // GroupID values are never used, because every insert writes @GroupID instead.
            string tableGroupRightName = dll.DataTableToSqlTmpTable(string.Empty, dtGroupRight);
            string tableGroupRightAddName = dll.DataTableToSqlTmpTable(string.Empty, dtGroupRightAdd);
            // This table will hold the group's members. It is filled before the transaction and
            // read only by the report-scheme cleanup at the end of the script.
            string TmpUserRightTableName = DatabaseService.NewTempTableName();

            #region 插入被更新的所有用户编号
            sqlCommand.Clear();
            sqlCommand.AppendFormat("SELECT DISTINCT a.UserNo \n");
            sqlCommand.AppendFormat("   INTO [{0}] \n", TmpUserRightTableName);
            sqlCommand.AppendFormat("   FROM RightGroup a \n");
            sqlCommand.AppendFormat("   WHERE a.GroupID = @GroupID");

            IDataParameter[] Param11 = new IDataParameter[1];
            Param11[0] = dll.AddParameter("@GroupID", DataAccess.DataType.cnVarChar, 50);
            Param11[0].Value = groupID;

            DataAccess.CommandStruct cmdExcT = new DataAccess.CommandStruct();
            cmdExcT.CommandText = sqlCommand.ToString();
            cmdExcT.CommandType = CommandType.Text;
            cmdExcT.Parameters = Param11;
            // This statement runs by itself, before and outside the transaction that starts below.
            dll.ExecuteNonQuery(cmdExcT);

            #endregion

            sqlCommand.Length = 0;
            // GroupRight is replaced rather than updated: the delete followed by the insert means
            // rows the caller removed disappear and every new row carries @GroupID.
            sqlCommand.AppendLine("DELETE FROM [GroupRight] WHERE GroupID = @GroupID");
            // With the column present, the insert lists "GroupID, GroupName,ChannelID
            // ,OrganizationID"; without it, the format argument is empty and only the first three
            // columns are written.
            sqlCommand.AppendLine(string.Format("INSERT  INTO [GroupRight] ( GroupID, GroupName,ChannelID {0})", (existOrganizationID ? ",OrganizationID" : "")));
            sqlCommand.AppendLine(string.Format("	SELECT  @GroupID, GroupName,ChannelID {0}", (existOrganizationID ? ",OrganizationID" : "")));
            sqlCommand.AppendLine("	FROM    " + tableGroupRightName);
            sqlCommand.AppendLine();

            sqlCommand.AppendLine("DELETE FROM [GroupRightAdd] WHERE GroupID = @GroupID");
            sqlCommand.AppendLine("INSERT INTO GroupRightAdd ( GroupID, ModuleID, AddNew, Modify, DeleteRec, ReadRec,");
            sqlCommand.AppendLine("                        Post, AddIn )");
            // Rows are grouped by ModuleID, so duplicates collapse to one. Bits are cast to INT
            // because SQL Server's MAX does not accept bit, and MAX over 0/1 acts as OR. Two input
            // rows for one module with ReadRec 0 and 1 give one row with ReadRec 1.
            sqlCommand.AppendLine("SELECT  @GroupID, ModuleID, ");
            sqlCommand.AppendLine("        CAST(MAX(CAST(AddNew AS INT)) AS BIT) AS AddNew,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(Modify AS INT)) AS BIT) AS Modify,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(DeleteRec AS INT)) AS BIT) AS DeleteRec,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(ReadRec AS INT)) AS BIT) AS ReadRec,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(Post AS INT)) AS BIT) AS Post,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(AddIn AS INT)) AS BIT) AS AddIn");
            sqlCommand.AppendLine("FROM    " + tableGroupRightAddName);
            sqlCommand.AppendLine("GROUP BY ModuleID");
            sqlCommand.AppendLine();

            sqlCommand.AppendLine("");
            //删除用户权限中，被本次用户组更新到的权限.
            sqlCommand.AppendLine(";With cteRightAdd");
            sqlCommand.AppendLine("AS (");
            sqlCommand.AppendLine("SELECT  b.UserNo, a.ModuleID, ");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.AddNew AS INT)) AS BIT) AS AddNew,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.Modify AS INT)) AS BIT) AS Modify,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.DeleteRec AS INT)) AS BIT) AS DeleteRec,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.ReadRec AS INT)) AS BIT) AS ReadRec,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.Post AS INT)) AS BIT) AS Post,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.AddIn AS INT)) AS BIT) AS AddIn");
            sqlCommand.AppendLine("FROM    GroupRightAdd a");
            sqlCommand.AppendLine("        INNER JOIN RightGroup b ON a.GroupID = b.GroupID");
            sqlCommand.AppendLine("WHERE   EXISTS ( SELECT UserNo");
            sqlCommand.AppendLine("                         FROM   RightGroup");
            sqlCommand.AppendLine("                         WHERE  UserNo = B.UserNo");
            sqlCommand.AppendLine("                                AND GroupID = @GroupID )");
            sqlCommand.AppendLine("GROUP BY b.UserNo, a.ModuleID");
            sqlCommand.AppendLine(")");
            // Only RightAdd rows for modules that appear in one of the member's groups are
            // deleted. Rights on other modules are kept unchanged.
            sqlCommand.AppendLine("DELETE FROM A FROM RightAdd A INNER JOIN cteRightAdd B ON A.UserNo = B.UserNo AND A.ModuleID = B.ModuleID");
            sqlCommand.AppendLine();
            //将用户权限，覆盖到本次用户组的权限
            sqlCommand.AppendLine("INSERT INTO RightAdd ( UserNo, ModuleID, AddNew, Modify, DeleteRec, ReadRec,");
            sqlCommand.AppendLine("                        Post, AddIn )");
            sqlCommand.AppendLine("SELECT  b.UserNo, a.ModuleID, ");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.AddNew AS INT)) AS BIT) AS AddNew,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.Modify AS INT)) AS BIT) AS Modify,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.DeleteRec AS INT)) AS BIT) AS DeleteRec,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.ReadRec AS INT)) AS BIT) AS ReadRec,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.Post AS INT)) AS BIT) AS Post,");
            sqlCommand.AppendLine("        CAST(MAX(CAST(a.AddIn AS INT)) AS BIT) AS AddIn");
            sqlCommand.AppendLine("FROM    GroupRightAdd a");
            sqlCommand.AppendLine("        INNER JOIN RightGroup b ON a.GroupID = b.GroupID");
            sqlCommand.AppendLine("WHERE   EXISTS ( SELECT UserNo");
            sqlCommand.AppendLine("                         FROM   RightGroup");
            sqlCommand.AppendLine("                         WHERE  UserNo = B.UserNo");
            sqlCommand.AppendLine("                                AND GroupID = @GroupID )");
            sqlCommand.AppendLine("GROUP BY b.UserNo, a.ModuleID");





            #region 用户权限组与报表特例权限的清理。



            // Each call below adds a quoted ReportSchemeField FieldID when its module is present
            // in the submitted rights with ReadRec 0 or NULL. A module absent from the table adds
            // nothing.
            string strReportSchemeUserRightDeleteFieldList = string.Empty;
            GetUserRightDeleteFieldList(dtGroupRightAdd, "Agoods_Year", "Year", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "Agoods_Brand", "Brand", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice2", "DpPrice2", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice3", "DpPrice3", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice4", "DpPrice4", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice5", "DpPrice5", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice6", "DpPrice6", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice7", "DpPrice7", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice8", "DpPrice8", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice9", "DpPrice9", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice10", "DpPrice10", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice11", "DpPrice11", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "DpPrice12", "DpPrice12", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "Agoods_Supply_No", "Supply_No", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "Agoods_ManuFacturer", "Manufacturer", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "Agoods_Season", "Season", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "GoodsQiPrice", "QiPrice", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "GoodsBuPrice", "BuPrice", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "GoodsPuPrice", "PuPrice", ref strReportSchemeUserRightDeleteFieldList);
            GetUserRightDeleteFieldList(dtGroupRightAdd, "GoodsMaiPrice", "MaiPrice", ref strReportSchemeUserRightDeleteFieldList);

            // When every listed module is readable or absent, the string stays empty and no
            // report-scheme delete is added to the script.
            if (strReportSchemeUserRightDeleteFieldList.Length > 0)
            {
                // Substring(2) strips the leading ", ", so ", 'Year', 'DpPrice2'" becomes "'Year',
                // 'DpPrice2'", ready for the IN list.
                strReportSchemeUserRightDeleteFieldList = strReportSchemeUserRightDeleteFieldList.Substring(2);
                sqlCommand.AppendLine("");
                // Removes optional fields (IsMust = 0) from schemes whose ModuleID starts with
                // "GoodsOutput", which is 11 characters long and matches LEFT(..., 11). Only
                // schemes of users listed in the snapshot table are affected.
                sqlCommand.AppendFormat("DELETE b \n");
                sqlCommand.AppendFormat("   FROM ReportScheme a \n");
                sqlCommand.AppendFormat("       INNER JOIN ReportSchemeField b ON a.SchemeID = b.SchemeID \n");
                sqlCommand.AppendFormat("   WHERE 1 = 1 \n");
                sqlCommand.AppendFormat("       AND LEFT(a.ModuleID, 11) = 'GoodsOutput' \n");
                sqlCommand.AppendFormat("       AND b.IsMust = 0 \n");
                sqlCommand.AppendFormat("       AND EXISTS ( SELECT 1 FROM [{0}] WHERE UserNo = a.UserNo ) \n", TmpUserRightTableName);
                sqlCommand.AppendFormat("       AND b.FieldID IN ( {0} ) \n", strReportSchemeUserRightDeleteFieldList);
            }
            #endregion
            try
            {
                dll.ManualConnection = true;
                // Every statement built above goes to the server as one command under this
                // transaction. GroupRight, GroupRightAdd, RightAdd and the scheme fields are
                // committed together or not at all.
                transaction = dll.Connection.BeginTransaction();
                // inTransaction records that BeginTransaction succeeded. If BeginTransaction
                // throws, the catch skips Rollback because transaction is still null.
                inTransaction = true;
                IDataParameter[] Param1 = new IDataParameter[1];
                Param1[0] = dll.AddParameter("@GroupID", DataAccess.DataType.cnVarChar, 50);
                Param1[0].Value = groupID;
                DataAccess.CommandStruct cmdExc = new DataAccess.CommandStruct();
                cmdExc.CommandText = sqlCommand.ToString();
                cmdExc.Parameters = Param1;
                cmdExc.CommandType = CommandType.Text;

                IDbCommand tranCommand = dll.NewCommand(cmdExc, dll.Connection, transaction);
                tranCommand.ExecuteNonQuery();
                transaction.Commit();
            }
            catch (Exception er)
            {
                if (inTransaction)
                    transaction.Rollback();
                // After the rollback, the exception is passed on to the caller.
                throw er;
            }
            finally
            {
                // Runs on success and failure alike: it closes dll and sets ManualConnection back
                // to false.
                dll.Close();
                dll.ManualConnection = false;
            }
        }

        /// <summary>
        /// Appends ", 'fieldName'" to the ref string when dtGroupRightAdd has a row for sModuleName
        /// whose ReadRec is 0 or NULL. The return value is always true and is not read by Save; the
        /// ref string is the real output.
        /// </summary>
        static bool GetUserRightDeleteFieldList(DataTable dtGroupRightAdd, string sModuleName, string sDeleteFieldName, ref string sReportSchemeUserRightDeleteFieldList)
        {
            // The module name is wrapped in single quotes inside the DataTable filter expression
            // and matched exactly.
            DataRow[] drs = dtGroupRightAdd.Select(String.Format("ModuleID = '{0}' AND (ReadRec = 0 OR ReadRec IS NULL)", sModuleName));
            if (drs.Length > 0)
                sReportSchemeUserRightDeleteFieldList += String.Format(", '{0}'", sDeleteFieldName);
            return true;
        }

        /// <summary>
        /// 删除权限组
        /// </summary>
        /// <param name="groupID">权限组ID</param>
        public static void Delete(string groupID)
        {
            // Removes the group's header and module flags in one batch. RightGroup memberships and
            // the users' RightAdd rows are left as they are.
            StringBuilder strSQL = new StringBuilder();
            strSQL.AppendLine("DELETE FROM GroupRight");
            strSQL.AppendLine("WHERE  GroupID = @GroupID");
            strSQL.AppendLine("DELETE FROM GroupRightAdd");
            strSQL.AppendLine("WHERE  GroupID = @GroupID");
            DataAccess dll = new DataAccess();
            IDataParameter[] Param = new IDataParameter[1];
            Param[0] = dll.AddParameter("@GroupID", DataAccess.DataType.cnVarChar);
            Param[0].Value = groupID;
            DataAccess.CommandStruct cmdExc = new DataAccess.CommandStruct();
            cmdExc.CommandText = strSQL.ToString();
            cmdExc.CommandType = CommandType.Text;
            cmdExc.Parameters = Param;
            dll.ExecuteNonQuery(cmdExc);
        }

        /// <summary>
        /// 从XML文件中读取模块权限数据
        /// </summary>
        /// <returns>返回模块权限数据集，文件不存在时返回null</returns>
        private static DataSet ReadUIModuleNetData(string GroupID)
        {
            string strUIModuleNetFilePath = string.Empty;

            DataSet dsUIModuleNet = null;
            // The file is looked for in the application base directory; a backslash is inserted
            // only when the base path does not already end with one.
            if (AppDomain.CurrentDomain.BaseDirectory.EndsWith("\\"))
                strUIModuleNetFilePath = AppDomain.CurrentDomain.BaseDirectory + "UIModuleNet.xml";
            else
                strUIModuleNetFilePath = AppDomain.CurrentDomain.BaseDirectory + "\\UIModuleNet.xml";

            // A missing file gives null, which the two version-aware SelectRightAddByGroupID
            // overloads take as the cue to query the UIModuleNet table instead.
            if (System.IO.File.Exists(strUIModuleNetFilePath))
            {
                #region 权限组的权限读取
                DataSet dsUIModuleNetTmp = new DataSet();
                XmlReaderSettings xmlSettings = new XmlReaderSettings();
                // DtdProcessing.Ignore lets a file that carries a DOCTYPE load without its DTD
                // being processed.
                xmlSettings.DtdProcessing = DtdProcessing.Ignore;
                using (XmlReader xmlReader = XmlReader.Create(strUIModuleNetFilePath, xmlSettings))
                {
                    dsUIModuleNetTmp.ReadXml(xmlReader);
                }
                StringBuilder sbsql = new StringBuilder();

                Database helper = DatabaseService.NewDatabase();
                using (DbConnection cn = helper.CreateConnection())
                {
                    cn.Open();
                    // Only the first table read from the XML is copied. The table is created on
                    // cn, and the query below runs on that same open connection.
                    string UIModuleNetTable = DatabaseService.DataTableToSqlTmpTable(helper, cn, dsUIModuleNetTmp.Tables[0]);

                    sbsql.Length = 0;
                    // Unlike the table query, this one has no isVisible filter and no cast on
                    // SoftExplain, so every module in the file is returned.
                    sbsql.AppendLine("SELECT  a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, a.SoftExplain,");
                    sbsql.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
                    sbsql.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
                    sbsql.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
                    sbsql.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
                    sbsql.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
                    sbsql.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
                    sbsql.AppendLine("FROM    [" + UIModuleNetTable + "] a");
                    // Flags join on ModuleID for this group only. Modules without a GroupRightAdd
                    // row come back with all flags 0 through ISNULL.
                    sbsql.AppendLine("        LEFT JOIN GroupRightAdd b ON a.ModuleID = b.ModuleID AND b.GroupID = @GroupID");
                    sbsql.AppendLine("ORDER BY a.id");

                    DbCommand cmd = helper.GetSqlStringCommand(sbsql.ToString());
                    cmd.Connection = cn;
                    // GroupID is bound as DbType.AnsiString, a non-Unicode string, as the VarChar
                    // parameters elsewhere in this class are.
                    helper.AddInParameter(cmd, "GroupID", DbType.AnsiString, GroupID);
                    dsUIModuleNet = helper.ExecuteDataSet(cmd);
                    #endregion
                }
            }
            return dsUIModuleNet;
        }

        /// <summary>
        /// 按权限组ID及模块权限获取权限组权限数据集
        /// </summary>
        /// <param name="groupID">权限组ID</param>
        /// <returns>返回权限组权限数据集</returns>
        public static DataSet SelectGroupRightByGroupID(string userNo, string groupID)
        {
            #region SQL
            StringBuilder strbSQL = new StringBuilder();

            string TmpModuleIDTable = DatabaseService.NewTempTableName();
            // userNo must not be null. It is lower-cased and trimmed, so " SYSTEM " also gets the
            // full visible module list with no user restriction.
            if (userNo.ToLower().Trim() == "system")
            {
                strbSQL.Length = 0;
                strbSQL.AppendLine("SELECT  a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, a.VersionType, ");
                strbSQL.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
                strbSQL.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
                strbSQL.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
                strbSQL.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
                strbSQL.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
                strbSQL.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
                strbSQL.AppendLine("FROM    UIModuleNet a");
                strbSQL.AppendLine("        LEFT JOIN GroupRightAdd b ON a.ModuleID = b.ModuleID AND b.GroupID = @GroupID");
                strbSQL.AppendLine("WHERE   a.isVisible = 1");
                // DisplayIndex orders the rows; modules without one fall back to their ID.
                strbSQL.AppendLine("ORDER BY ISNULL(a.DisplayIndex, a.ID)");
            }
            else
            {
                strbSQL.Length = 0;

                strbSQL.AppendLine(" SELECT DISTINCT ModuleID");
                strbSQL.AppendLine(" INTO " + TmpModuleIDTable);
                strbSQL.AppendLine(" FROM UIModuleNet A ");
                strbSQL.AppendLine(" WHERE LEFT(ModuleID,1) = '_'");
                strbSQL.AppendLine();
                strbSQL.AppendLine(" INSERT INTO " + TmpModuleIDTable + "( ModuleID )");
                strbSQL.AppendLine(" SELECT DISTINCT A.ModuleID");
                // The WHERE test on B.UserNo drops rows with no RightAdd match. Only modules where
                // this user has AddNew, Modify, DeleteRec, ReadRec or Post set are added, beside
                // the underscore-prefixed ones.
                strbSQL.AppendLine(" FROM UIModuleNet A LEFT JOIN RightAdd B ON A.ModuleID = B.ModuleID");
                strbSQL.AppendLine(" WHERE B.UserNo = @UserNo ");
                strbSQL.AppendLine("   AND (B.AddNew = 1 OR B.Modify = 1 OR B.DeleteRec = 1 OR B.ReadRec = 1 OR B.Post = 1)");
                strbSQL.AppendLine();
                strbSQL.AppendLine("SELECT  a.id, a.ParentID, a.Depth, a.ModuleID, a.ModuleName, a.isModule,a.isReport, a.VersionType, ");
                strbSQL.AppendLine("		   ISNULL(b.AddNew, CAST(0 AS BIT)) AS AddNew,");
                strbSQL.AppendLine("        ISNULL(b.Modify, CAST(0 AS BIT)) AS MODIFY,");
                strbSQL.AppendLine("        ISNULL(b.DeleteRec, CAST(0 AS BIT)) AS DeleteRec,");
                strbSQL.AppendLine("        ISNULL(b.ReadRec, CAST(0 AS BIT)) AS ReadRec,");
                strbSQL.AppendLine("        ISNULL(b.Post, CAST(0 AS BIT)) AS Post,");
                strbSQL.AppendLine("        ISNULL(b.AddIn, CAST(0 AS BIT)) AS AddIn");
                strbSQL.AppendLine("FROM    UIModuleNet a");
                strbSQL.AppendLine("        LEFT JOIN GroupRightAdd b ON a.ModuleID = b.ModuleID AND b.GroupID = @GroupID");
                strbSQL.AppendLine("WHERE   a.isVisible = 1");
                strbSQL.AppendLine("  AND EXISTS( SELECT 1 FROM [" + TmpModuleIDTable + "] WHERE a.ModuleID = ModuleID)");
                strbSQL.AppendLine("ORDER BY ISNULL(a.DisplayIndex, a.ID)");
            }
            DataAccess dll = new DataAccess();
            // @UserNo is bound in both branches, though the system query never refers to it.
            IDataParameter[] Param = new IDataParameter[2];
            Param[0] = dll.AddParameter("@GroupID", DataAccess.DataType.cnVarChar);
            Param[0].Value = groupID;
            Param[1] = dll.AddParameter("@UserNo", DataAccess.DataType.cnVarChar);
            Param[1].Value = userNo;
            DataAccess.CommandStruct cmdQury = new DataAccess.CommandStruct();
            cmdQury.CommandText = strbSQL.ToString();
            cmdQury.CommandType = CommandType.Text;
            cmdQury.Parameters = Param;
            DataSet ds = dll.ExecuteQueryDataSet(cmdQury);
            // No version filter is applied here: VersionType comes back as a plain column, and
            // SoftExplain is not selected at all.
            DataTable dtSource = ds.Tables[0];
            dtSource.TableName = "GroupRightAdd";
            #endregion
            return ds;
        }

        /// <summary>
        /// 获取权限组用户信息
        /// </summary>
        /// <param name="groupID">权限组ID</param>
        /// <returns>返回权限组用户信息</returns>
        public static DataSet SelectUsersByGroupID(string groupID)
        {
            StringBuilder strbSQL = new StringBuilder();
            strbSQL.AppendLine("SELECT A.GroupID, A.UserNo, B.UserName ");
            // The left join keeps members with no [Right] row; their UserName is null. [Right] is
            // bracketed because RIGHT is a keyword in T-SQL.
            strbSQL.AppendLine("FROM RightGroup A LEFT JOIN [Right] B ON A.UserNo = B.UserNo");
            strbSQL.AppendLine("WHERE A.GroupID = @GroupID");

            DataAccess dll = new DataAccess();
            IDataParameter[] Param = new IDataParameter[1];
            Param[0] = dll.AddParameter("@GroupID", DataAccess.DataType.cnVarChar);
            Param[0].Value = groupID;
            DataAccess.CommandStruct cmdQury = new DataAccess.CommandStruct();
            cmdQury.CommandText = strbSQL.ToString();
            cmdQury.CommandType = CommandType.Text;
            cmdQury.Parameters = Param;
            DataSet ds = dll.ExecuteQueryDataSet(cmdQury);
            DataTable dtSource = ds.Tables[0];
            // The result table is renamed "RightGroupUsers" so callers can find the member list by
            // that name.
            dtSource.TableName = "RightGroupUsers";
            return ds;
        }
    }
}
