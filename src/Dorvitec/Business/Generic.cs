/*
 * Provides static helpers for a data layer over SQL Server: a fixed list of report module names,
 * existence checks for columns, tables and other objects through the system catalog views
 * syscolumns and sysobjects, a character-substitution cipher, filtering of a module table by a
 * transformed field, and lookup of a value from the Options table. Each database helper builds a
 * new DataAccess and CommandStruct, binds its inputs as parameters and reads one scalar through
 * ExecuteScalar, so no state is shared between calls. FilterUIModule relies on Encrypt to
 * transform each row's SoftExplain value before matching it against a comma-separated key list.
 */
using System.Collections.Generic;
using System.Data;
using Dorvitec.DB;
using Dorvitec.Commons;
using System.Data.Common;

namespace Dorvitec.Business
{
    public class Generic
    {
        #region 报表模块
        /// <summary>
        /// Builds a new list on every call, so a caller can change the result without affecting
        /// later calls; order follows the Add calls.
        /// </summary>
        public static List<string> GetReportModuleList()
        {
            List<string> ReportModule = new List<string>();
            ReportModule.Add("RptBalanceBy1");	//购销存核对表(按供应商统计)
            ReportModule.Add("RptDeliveryBy1");	//销售汇总表(客户)
            ReportModule.Add("RptDeliveryBy2");	//销售汇总表(商品)
            ReportModule.Add("RptPdStockByWarehouse");	//商品盘点表(分仓库统计)
            ReportModule.Add("RptPuReceiptBy2");	//采购对比表(分商品统计)
            ReportModule.Add("RptPuReceiptBy1");	//采购对比表(分供应商统计)
            // A name can be added more than once (RptPuReceiptBy1 here, later also
            // Rpt_AgentReceiptFollow, RptOrder and RptOrdersPro1), so Count is larger than the
            // number of distinct report names.
            ReportModule.Add("RptPuReceiptBy1");	//采购对比表(分供应商统计)
            ReportModule.Add("RptPuReceiptBy3");	//采购对比表(分采购员统计)
            ReportModule.Add("RptPuReturn");	//采购退货汇总表（按供应商统计）
            ReportModule.Add("RptStockByWarehouse");	//成品积压库存表(分仓库统计)
            ReportModule.Add("RptKYKC1");	//可用库存表
            ReportModule.Add("RptWJCC_EX");	//仓库结存表(外键地址仓)
            ReportModule.Add("RptWareZK");	//缺货表
            ReportModule.Add("RptPDDiffWarehouse");	//盘点差异汇总表(分仓库统计)
            ReportModule.Add("RptOrdersPro1");	//发货汇总表(按商品统计)
            ReportModule.Add("Rpt_AgentReturnFollow");	//退货跟踪表(按商品)
            ReportModule.Add("Rpt_AgentReceiptFollow");	//订货跟踪表(按商品)
            ReportModule.Add("Rpt_AgentReceiptFollow");	//订货跟踪表(按商品)
            ReportModule.Add("RptStockOccupy");	//库存占用明细表
            ReportModule.Add("RptOrder");	//零售单明细表(日期排序)
            ReportModule.Add("RptOrder");	//零售单明细表(日期排序)
            ReportModule.Add("Rptkjc");	//零售结存表
            ReportModule.Add("RptStock");	//库存报表(用于台账凭证核查)
            ReportModule.Add("RptOrdersPro1");	//发货汇总表(按商品统计)
            ReportModule.Add("RptOrderLogOwe");	//客户欠款明细表
            ReportModule.Add("RptCarton");	//纸箱包装统计表
            ReportModule.Add("RptSorting");	//送货、签收统计情况表
            ReportModule.Add("RptZTHPGZ");	//自提货品跟踪表
            ReportModule.Add("RptZTKCWare");	//积压自提库存(仓库)
            ReportModule.Add("RptAgentPurenotice1");	//采购订单跟踪表(分供应商统计)
            ReportModule.Add("RptAgentPuReturn");	//采购退货明细表(日期排序)
            ReportModule.Add("RptPHZT");	//客户拜访签到记录报表
            ReportModule.Add("RptWIOS");	//商品出入库明细表
            ReportModule.Add("RptCheck");	//签收情况表
            ReportModule.Add("RptShopTinBy1");	//客户零售汇总表(按销售员统计)
            ReportModule.Add("RptDealereturn");	//零售退货单明细表(日期排序)
            ReportModule.Add("RptShopTinBy2");	//客户零售汇总表(按商品统计)
            ReportModule.Add("RptShopTout");	//零售退货汇总表(按客户统计)
            ReportModule.Add("RptBalanceBy2");	//资金核对表(按客户统计)
            ReportModule.Add("RptPdStockByCustomer");	//商品盘点表
            ReportModule.Add("RptStockByCustomer");	//成品积压库存表(分客户统计)
            ReportModule.Add("RptCJCC12_EX");	//仓库结存表
            ReportModule.Add("RptCJCC22_EX");	//客户结存表
            ReportModule.Add("RptCustZK");	//缺货表
            ReportModule.Add("RptPDDiffCustomer");	//盘点差异汇总表(分客户统计)
            ReportModule.Add("RptJoinInGrossProfit");	//零售按客户统计毛利总收入
            ReportModule.Add("RptShopMoney");	//零售单缺少金额分析表
            ReportModule.Add("RptAgentABR");	//客户提成表
            ReportModule.Add("RptVIPIntegral");	//零售VIP会员积分兑换审核表
            ReportModule.Add("RptCustDailySale");	//零售日均销售统计表
            ReportModule.Add("RptZYZDLSFX");	//专营专店数据分析表
            ReportModule.Add("RptStockSale");	//零售进销存统计表
            ReportModule.Add("Rptlsxc");	//客户销存汇总录入表
            ReportModule.Add("RptXsphbbb");	//销售排行榜表
            ReportModule.Add("Rptshikebiao");	//市客表
            ReportModule.Add("Rptyxsgz");	//运销商跟踪        
            ReportModule.Add("RptKHCH");	//缺货状态
            ReportModule.Add("RptCustcxhdpgu");	//客户对车销活动预估
            ReportModule.Add("RptGSSALE");	//公商电脑销售统计表
            ReportModule.Add("RptZTKCCust");	//积压自提库存(客户)
            ReportModule.Add("RptCIOS");	//客户出入库明细表
            ReportModule.Add("RptAgentHPYZ");	//供应商货品有赠品统计表
            ReportModule.Add("RptCharges");	//支出单明细表
            ReportModule.Add("RptYSHD");	//收款核对表
            ReportModule.Add("RptYSZB");	//业务员收款账表
            ReportModule.Add("RptPayment");	//支出统计表
            ReportModule.Add("RptPayments");	//其他收入支出经营情况表
            ReportModule.Add("RptYFMX");	//各类收预付款清单
            ReportModule.Add("RptYFZB");	//支出账表
            ReportModule.Add("RptSubScription");	//订单明细表
            ReportModule.Add("RptSubScriptionCf");	//订货会定购统计表
            ReportModule.Add("RptProcCostPriceCom");	//销售成本核算（存货法)
            ReportModule.Add("RptCompanyGrossProfit");	//销售毛利预估表
            ReportModule.Add("RptCompanyCostPlan");	//销售计划完成率
            ReportModule.Add("RptCustomer");	//客户统计表
            ReportModule.Add("RptBusinessMan");	//业务员统计表
            ReportModule.Add("RptGoods");	//商品统计表
            ReportModule.Add("RptBarcode");    //物流条形码对照表
            ReportModule.Add("RptSmartFgsSaleAmount");	//公商销售统计表
            ReportModule.Add("RptXQ_1589");	//库存分析
            ReportModule.Add("RptVipBalance");          //客户余额余量统计表

            return ReportModule;
        }
        #endregion 

        #region 通过查询系统表syscolumns，判断某列是否存在
        /// <summary>
        /// 通过查询系统表syscolumns，判断某列是否存在
        /// </summary>
        /// <param name="table"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public static bool ExistColumn(string table, string column)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            // The count is 0 when the column is missing, and also when OBJECT_ID finds no table
            // and returns NULL, since no id equals NULL.
            sql.AppendLine("SELECT COUNT(0) FROM syscolumns");
            // Table and column names are bound as parameters rather than concatenated into the SQL
            // text.
            sql.AppendLine("WHERE id = OBJECT_ID(@TableName) AND [name]=@ColumnName");

            DataAccess dac = new DataAccess();
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sql.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = new IDataParameter[2];
            cs.Parameters[0] = dac.AddParameter("@TableName", DataAccess.DataType.PROVARCHAR);
            cs.Parameters[0].Value = table;
            cs.Parameters[1] = dac.AddParameter("@ColumnName", DataAccess.DataType.PROVARCHAR);
            cs.Parameters[1].Value = column;

            object oValue = dac.ExecuteScalar(cs);
            // The count is passed to Commons.Convert.ConvertToBool to become the result.
            return Dorvitec.Commons.Convert.ConvertToBool(oValue);

        }
        #endregion

        #region 判断某表是否存在
        /// <summary>
        /// 判断某表是否存在
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static bool ExistsTable(string tableName)
        {
            // IsUserTable makes OBJECTPROPERTY return 1 only for user tables, so a view or
            // procedure with this name gives false.
            return IsExistObject(tableName, "IsUserTable");
        }
        #endregion

        #region 判断表或存储过程是否存在
        /// <summary>
        /// 判断表或存储过程是否存在
        /// </summary>
        /// <param name="item"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool IsExistObject(string item, string type)
        {
            DataAccess dac = new DataAccess();
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            // The name is wrapped in square brackets before OBJECT_ID, so names with spaces or
            // special characters still resolve; type must be an OBJECTPROPERTY property name such
            // as IsUserTable or IsProcedure, and an unknown property makes OBJECTPROPERTY return
            // NULL, which never equals 1.
            cs.CommandText = "SELECT COUNT(*) FROM sysobjects WHERE id = OBJECT_ID(N'[' + @Item + N']') AND OBJECTPROPERTY(id,@Type) = 1";
            cs.CommandType = CommandType.Text;
            cs.Parameters = new IDataParameter[2];
            cs.Parameters[0] = dac.AddParameter("@Item", DataAccess.DataType.PROVARCHAR);
            cs.Parameters[0].Value = item;
            cs.Parameters[1] = dac.AddParameter("@Type", DataAccess.DataType.PROVARCHAR);
            cs.Parameters[1].Value = type;

            object result = dac.ExecuteScalar(cs);
            // A null or DBNull scalar means false; if the text does not parse, TryParse leaves
            // value at 0, which also gives false.
            if (result == null || result == System.DBNull.Value) return false;
            int value = 0;
            int.TryParse(result.ToString(), out value);
            return  value >= 1 ;
        }
        #endregion

        #region 加密函数(扩展字符集)
        /// <summary>
        /// Same cipher as Encrypt, but over a 97-character alphabet that adds space, apostrophe,
        /// carriage return, line feed and double quote, so multi-line and quoted text can pass
        /// through; the array of 98 lets rows use indices 1 to 97.
        /// </summary>
        public static string EncryptEx(string mstext, string CodeWord)
        {
            //源字符数组
            string Easychar = "8x3p5BeabcdfghijklmnoqrstuvwyzACDEFGHIJKLMNOPQRSTUVWXYZ 1246790-.#/\\!@$<>&*()[]{}';:,?=+~`^|%_\r\n\"";

            // addnum points at the row just built, and each pass rotates it left by one character
            // to make the next row, so row k equals Easychar rotated left by k - 1 places and row
            // 1 is Easychar itself.
            int addnum = 1;
            int loopnum = Easychar.Length;
            //要对Easychar字符串中的所有字符均进行加密 所以只能对每个字符进行算法处理
            string[] ArrMatrix = new string[98];
            // Index 0 of ArrMatrix is never filled; rows are numbered from 1 to match the loop
            // bounds.
            ArrMatrix[1] = Easychar;
            for (int I = 2; I <= loopnum; I++)
            {
                string left;
                string right;
                //取最左边那个字符
                left = ArrMatrix[addnum].Substring(0, 1);
                //取除了最左边那个字符以外的所有字符
                right = ArrMatrix[addnum].Substring(1);
                //将两者合并
                ArrMatrix[I] = right + left;
                addnum++;
            }

            //取字符串长度
            string mtchar;
            int mlength;
            int Clength;
            string Cchar;
            string encontent;
            mtchar = mstext;
            mlength = mstext.Length;
            Clength = CodeWord.Length;

            //变量初始化
            string tchar = "";
            encontent = "";
            int codekey = 0;

            //主程序
            for (int I = 0; I < mlength; I++)
            {
                //每次取出要加密的一个字符
                string cchar;
                int cctrlen;
                // The character's position c in Easychar selects the column; a character outside
                // Easychar gives -1, and Substring(-1, 1) in the inner loop then throws
                // ArgumentOutOfRangeException. An empty CodeWord makes Substring(0, 1) throw once
                // mstext is non-empty, while an empty mstext returns an empty string.
                cchar = mtchar.Substring(I, 1);
                //此字符的序号
                cctrlen = Easychar.IndexOf(cchar, 0);

                //每次取出阐述词
                Cchar = CodeWord.Substring(codekey, 1);

                //核心的算法部分
                for (int k = 1; k <= loopnum; k++)
                {
                    //如果ArrMatrix(n)位置上的字符=阐述词Cchar 就转换为原也就是第一行的字符
                    if (ArrMatrix[k].Substring(cctrlen, 1) == Cchar)
                    {
                        // Row k holds Easychar[(c + k - 1) mod n] at column c, so the matching row
                        // satisfies k - 1 = (w - c) mod n, where w is the code character's
                        // position, and its first character Easychar[k - 1] is emitted. Example
                        // with n = 97: plain position 3 and code position 10 give k - 1 = 7, so
                        // Easychar[7] is output.
                        tchar = ArrMatrix[k].Substring(0, 1);
                        // If the code character is not in Easychar, no row matches and nothing is
                        // appended, so the output is shorter than the input.
                        encontent += tchar;
                        //找到后条出循环
                        break;
                    }
                }
                //阐述字符串是循环使用的
                codekey++;
                // The code word repeats: with a 4-character code word, input positions 0, 4 and 8
                // all use its first character.
                if (codekey >= Clength) codekey = 0;
                //for循环结束也就是一个字的加密过程完毕
            }
            //总循环结束 整个字符串的加密结束
            return encontent;
        }
        #endregion

        #region 加密函数
        /// <summary>
        /// 加密函数
        /// </summary>
        /// <param name="mstext"></param>
        /// <param name="CodeWord"></param>
        /// <returns></returns>
        public static string Encrypt(string mstext, string CodeWord)
        {
            //源字符数组
            string Easychar = "8x3p5BeabcdfghijklmnoqrstuvwyzACDEFGHIJKLMNOPQRSTUVWXYZ1246790-.#/\\!@$<>&*()[]{};:,?=+~`^|%_";

            // The alphabet here has 92 characters, hence the array of 93. Because each output
            // position is (w - c) mod n, running Encrypt again with the same code word on its
            // output gives (w - (w - c)) mod n = c and restores the text, provided every input and
            // code word character is in Easychar. Example: plain 3 with code 10 gives 7, and 7
            // with code 10 gives 3.
            int addnum = 1;
            int loopnum = Easychar.Length;
            //要对Easychar字符串中的所有字符均进行加密 所以只能对每个字符进行算法处理
            string[] ArrMatrix = new string[93];
            ArrMatrix[1] = Easychar;
            for (int I = 2; I <= loopnum; I++)
            {
                string left;
                string right;
                //取最左边那个字符
                left = ArrMatrix[addnum].Substring(0, 1);
                //取除了最左边那个字符以外的所有字符
                right = ArrMatrix[addnum].Substring(1);
                //将两者合并
                ArrMatrix[I] = right + left;
                addnum++;
            }

            //取字符串长度
            string mtchar;
            int mlength;
            int Clength;
            string Cchar;
            string encontent;
            mtchar = mstext;
            mlength = mstext.Length;
            Clength = CodeWord.Length;

            //变量初始化
            string tchar = "";
            encontent = "";
            int codekey = 0;

            //主程序
            for (int I = 0; I < mlength; I++)
            {
                //每次取出要加密的一个字符
                string cchar;
                int cctrlen;
                // Unlike EncryptEx, this alphabet has no space, apostrophe, double quote or line
                // breaks, so such a character gives -1 below and the inner Substring throws.
                cchar = mtchar.Substring(I, 1);
                //此字符的序号
                cctrlen = Easychar.IndexOf(cchar, 0);

                //每次取出阐述词
                Cchar = CodeWord.Substring(codekey, 1);

                //核心的算法部分
                for (int k = 1; k <= loopnum; k++)
                {
                    //如果ArrMatrix(n)位置上的字符=阐述词Cchar 就转换为原也就是第一行的字符
                    if (ArrMatrix[k].Substring(cctrlen, 1) == Cchar)
                    {
                        // With loopnum 92, rows 1 to 92 cover every rotation once, so a code
                        // character inside the alphabet always finds exactly one matching row.
                        tchar = ArrMatrix[k].Substring(0, 1);
                        encontent += tchar;
                        //找到后条出循环
                        break;
                    }
                }
                //阐述字符串是循环使用的
                codekey++;
                // Wraps back to the first code word character after the last one.
                if (codekey >= Clength) codekey = 0;
                //for循环结束也就是一个字的加密过程完毕
            }
            //总循环结束 整个字符串的加密结束
            return encontent;
        }
        #endregion

        #region 同WinForm的AccessRightEngine.FilterUIModule,过虑数据库模块表，根据SoftExplain字段是否包含分号串
        /// <summary>
        /// 同WinForm的AccessRightEngine.FilterUIModule,过虑数据库模块表，根据SoftExplain字段是否包含分号串
        /// </summary>
        /// <param name="table">Modules表</param>
        /// <param name="keyList">15,25,35,40,42,43,</param>
        public static void FilterUIModule(DataTable table, string keyList)
        {
            // Passes false, so ModuleID values of kept rows stay unchanged.
            FilterUIModule(table, keyList, false);
        }
        #endregion

        #region 同WinForm的AccessRightEngine.FilterUIModule,过虑数据库模块表，根据SoftExplain字段是否包含分号串
        /// <summary>
        /// 同WinForm的AccessRightEngine.FilterUIModule,过虑数据库模块表，根据SoftExplain字段是否包含分号串
        /// </summary>
        /// <param name="table">Modules表</param>
        /// <param name="keyList">15,25,35,40,42,43,</param>
        public static void FilterUIModule(DataTable table, string keyList, bool IsAccessRightCompatibleVB)
        {
            bool exists = false;
            // Split keeps empty entries, so a trailing comma as in "15,25," adds an empty key, and
            // Contains of an empty string is true, which keeps every row.
            string[] arr = keyList.Split(new char[] { ',' });
            // Rows are walked from last to first so RemoveAt(i) only shifts rows already visited.
            for (int i = table.Rows.Count - 1; i >= 0; i--)
            {
                exists = false;
                // Encrypt is its own inverse under a fixed code word, so a SoftExplain value
                // produced by Encrypt with the same word comes back here as its plain text; a
                // character outside Encrypt's alphabet throws.
                string tmpSE = Encrypt(table.Rows[i]["SoftExplain"].ToString(), "DorvitecSoft");
                for (int j = 0; j < arr.Length; j++)
                {
                    // Matching is by substring, so key 5 also matches text containing 15 or 25.
                    if (tmpSE.Contains(arr[j])) exists = true;
                    if (exists) break;
                }
                if (!exists)
                {
                    table.Rows.RemoveAt(i);
                }
                else
                {
                    // In compatibility mode a kept row's ModuleID gets the prefix Eip_ unless it
                    // starts with an underscore: "Sales" becomes "Eip_Sales" while "_Sales" stays.
                    // The trimmed value is written back, so prefixed IDs lose surrounding spaces.
                    if (IsAccessRightCompatibleVB)
                    {
                        string txt = table.Rows[i]["ModuleID"].ToString().Trim();
                        if (!txt.StartsWith("_")) table.Rows[i]["ModuleID"] = string.Format("Eip_{0}", txt);
                    }
                }
            }
        }
        #endregion

        #region GetOptions
        /// <summary>
        /// Reads one setting by name from the Options table.
        /// </summary>
        public static string GetOptions(string Options)
        {
            // ISNULL turns a NULL Data value into an empty string before conversion; a name with
            // no matching row yields no row at all, which ISNULL does not cover.
            string sql = "SELECT ISNULL(Data,'') FROM Options WHERE [Name] = @Name";
            DataAccess dac = new DataAccess();
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sql;
            cs.CommandType = CommandType.Text;
            cs.Parameters = new IDataParameter[1];
            cs.Parameters[0] = dac.AddParameter("@Name", DataAccess.DataType.PROVARCHAR);
            cs.Parameters[0].Value = Options;
            // The scalar goes through Commons.Convert.ConvertToString to become the returned text.
            object oValue = dac.ExecuteScalar(cs);
            return Dorvitec.Commons.Convert.ConvertToString(oValue);
        }
        #endregion
    }
}
