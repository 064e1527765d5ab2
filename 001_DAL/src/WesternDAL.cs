/*
 * Stores, edits and reports prescriptions: header rows in tb_Western, drug or check items in
 * tb_WesternList, and cost rows in tb_Cost, by building SQL text and running it through
 * SqlServerHelper and SqlServerHelperExpand. Save is the main write path: for a new record it
 * draws a case code and a prescription number from GetCode and GetNum, queues the header and item
 * statements in one dictionary that runs in a single call, and calls stock and cost stored
 * procedures before and after that call. The status methods stamp the charge, dispensing, check
 * and print states with the session user's name. The remaining queries feed lists, paged grids,
 * sums and the HTML fragments used for printing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Data;
using Common.SysData;
using Common.SysDataBase;
using System.Data.SqlClient;
using Common;
using Common.SysSession;
using Common.SysPage;
using System.Linq;

namespace DAL
{
    /// <summary>
    /// 西药录入
    /// </summary>
    public class WesternDAL
    {
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(string value)
        {
            // Doubling each single quote keeps the value inside the quoted literal it is formatted
            // into, for example O'Neil becomes O''Neil. A null passes through as null, and
            // string.Format renders a null argument as empty text.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 待处方修改的数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Hashtable GetHashtableById(string key)
        {
            // Adds a computed haveInjection column, returned by the scalar function
            // dbo.f_GetRecipeHaveInjection for the same wNum, to every header column.
            string sql = "select *,dbo.f_GetRecipeHaveInjection(wNum) as haveInjection from tb_Western where wNum='{0}'";
            sql = string.Format(sql, EscapeSql(key));

            // Only the first result table is converted. When no header has this wNum, that table
            // is empty.
            return DataTableHelper.DataTableToHashtable(SqlServerHelper.GetDataSet(sql).Tables[0]);
        }

        /// <summary>
        /// 获取处方号
        /// </summary>
        /// <returns></returns>
        public string GetNum()
        {
            // The number is the local date as yyyyMMdd followed by a four-digit daily sequence, so
            // the next number continues from the largest one that already carries today's date.
            string datetime = DateTime.Now.ToString("yyyyMMdd");
            string result = datetime;

            // LIKE '%date%' matches the date anywhere in wNum, and MAX compares as strings.
            // DISTINCT has no effect because the aggregate yields a single row.
            string sql = " SELECT DISTINCT MAX({0}) FROM {1} WHERE {0} LIKE '%{2}%'";
            sql = string.Format(sql, "wNum", "tb_Western", datetime);
            string value = SqlServerHelperExpand.GetOnlyValue<string>(sql);
            // An empty value means no number contains today's date yet, so the sequence starts at
            // 0001.
            if (string.IsNullOrEmpty(value))
            {
                result += "0001";
            }
            else
            {
                // The prefix test guards against a largest match that holds the date somewhere
                // other than at its start; such a value restarts the sequence. A value shorter
                // than eight characters makes Substring throw.
                string dateSub = value.Substring(0, datetime.Length);
                if (dateSub == datetime)
                {
                    // The tail is parsed and incremented, then padded to four digits: a tail of
                    // 0041 gives 42, which formats as 0042. After 9999 the format yields five
                    // digits (10000). A non-numeric tail makes Convert.ToInt32 throw a
                    // FormatException.
                    result += string.Format("{0:0000}", Convert.ToInt32(value.Substring(datetime.Length)) + 1);
                }
                else
                {
                    result += "0001";
                }
            }

            return result;
        }
        /// <summary>
        /// 获取病历号
        /// </summary>
        /// <returns></returns>
        public string GetCode()
        {
            // Follows the same scheme as GetNum, but the prefix is the four-digit year and the
            // sequence has six digits. A largest code ending in 000123 yields a code ending in
            // 000124, and no code for this year yields 000001.
            string year = DateTime.Now.ToString("yyyy");
            string result = year;

            string sql = " SELECT DISTINCT MAX(wCode) FROM tb_Western WHERE wCode LIKE '%{0}%'";
            sql = string.Format(sql, year);
            string value = SqlServerHelperExpand.GetOnlyValue<string>(sql);
            if (string.IsNullOrEmpty(value))
            {
                result += "000001";
            }
            else
            {
                string dateSub = value.Substring(0, year.Length);
                if (dateSub == year)
                {
                    result += string.Format("{0:000000}", Convert.ToInt32(value.Substring(year.Length)) + 1);
                }
                else
                {
                    result += "000001";
                }
            }

            return result;
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <param name="num"></param>
        /// <param name="medicalCode"></param>
        /// <param name="name"></param>
        /// <param name="address"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="isNoCharge"></param>
        /// <param name="isNoDispensing"></param>
        /// <param name="isNoCheck"></param>
        /// <param name="doctor"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="rowCount"></param>
        /// <returns></returns>
        public DataTable Query(string category, string num, string medicalCode, string name, string address, 
            string start, string end, 
            string isNoCharge, string isNoDispensing, string isNoCheck, string doctor,
            int pageSize, int pageIndex, out int rowCount)
        {
            // The where text is built by appending fragments from CommonHelper and is handed to
            // QueryForDesc as its condition. Number, case code, name and address are appended
            // whatever their value, so any filtering of empty input happens in GetLikeString.
            string condition = string.Empty;
            //处方号
            condition += CommonHelper.GetLikeString("wNum", num);
            //病历号
            condition += CommonHelper.GetLikeString("wMedicalCode", medicalCode);
            //姓名
            condition += CommonHelper.GetLikeString("wName", name);
            //地址
            condition += CommonHelper.GetLikeString("wAddress", address);

            //类别-西药-中药
            if (!string.IsNullOrEmpty(category))
            {
                // The category (Western or Chinese medicine) is matched with LIKE, and only when a
                // category is supplied.
                condition += CommonHelper.GetLikeString("wCategory", category);
            }

            //未收费
            if (isNoCharge == "1")
            {
                // isNoCharge uses two different spellings: "1" selects unpaid rows and the literal
                // paid-state text selects paid rows. Any other value, including empty, adds no
                // charge filter.
                condition += CommonHelper.GetEqualString("wChargeState", "未收费");
            }
            else if (isNoCharge == "已收费")
            {
                condition += CommonHelper.GetEqualString("wChargeState", "已收费");
            }

            //未发药
            if (isNoDispensing == "1")
            {
                // The same convention applies to dispensing: "1" selects undispensed rows, the
                // dispensed-state text selects dispensed rows, and anything else adds no filter.
                condition += CommonHelper.GetEqualString("wDispensingState", "未发药");
            }
            else if (isNoDispensing == "已发药")
            {
                condition += CommonHelper.GetEqualString("wDispensingState", "已发药");
            }

            //未审方
            if (isNoCheck == "1")
            {
                // Only "1" filters here, and only for unconfirmed prescriptions. There is no
                // branch that selects confirmed ones.
                condition += CommonHelper.GetEqualString("wCheckState", "未确认");
            }

            //医生：超级管理员权限大
            if (!string.IsNullOrEmpty(doctor) && doctor != "超级管理员")
            {
                // An empty doctor, or the super-administrator name, skips this filter, so that
                // account sees every doctor's prescriptions.
                condition += CommonHelper.GetEqualString("wDoctor", doctor);
            }

            //时间
            condition += CommonHelper.GetBetweenTime("wDate", start, end);

            // Left-joining tb_Cost on cNum puts each prescription's cost columns beside its header
            // columns. Paging is done by QueryForDesc on the wNum key, which also reports the
            // total number of matching rows through rowCount.
            return SqlServerHelperExpand.QueryForDesc("*,dbo.f_GetRecipeHaveInjection(wNum) as haveInjection", "tb_Western left join tb_Cost on tb_Western.wNum=tb_Cost.cNum", " ",
                condition, "wNum",
                pageSize, pageIndex, out rowCount);
        }
    
        /// <summary>
        /// 查询列表
        /// </summary>
        /// <param name="num"></param>
        /// <param name="condition">附加条件，带where</param>
        /// <returns></returns>
        public DataTable QueryDetails(string num, string condition)
        {
            // Each item row carries its header's diagnosis and weight, plus the iAmount of the
            // first tb_Inventory row whose iCode equals the item's wCode. isnull turns a missing
            // inventory row into 0.
            string sql = @"select tb_Western.wDiagnosis,wWeight,tb_WesternList.*,isnull((select top 1 iAmount from tb_Inventory where iCode=tb_WesternList.wCode),0) as iAmount 
from tb_WesternList left join tb_Western on tb_Western.wNum=tb_WesternList.wNum
where tb_WesternList.wNum='{0}' ";
            sql = string.Format(sql, EscapeSql(num));
            // The extra condition is appended directly after the wNum test and before order by. It
            // must therefore be text that continues that where clause, for example one that starts
            // with and.
            if (!string.IsNullOrEmpty(condition))
            {
                sql += condition;
            }
            // Sorting by wlid returns the items in the order they were inserted.
            sql += " order by wlid";

            return SqlServerHelper.GetDataSet(sql).Tables[0];
        }


        /// <summary>
        /// 删处方
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public int Delete(string num)
        {
            // Both deletes run in one batch: the header row and the tb_Cost row with the same
            // number. Only these two tables are touched here.
            string sql = " delete from tb_Western where wNum='{0}' delete from tb_Cost where cNum='{0}' ";
            sql = string.Format(sql, EscapeSql(num));

            return SqlServerHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="key"></param>
        /// <param name="ht"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        public int Save(string category, string key,Hashtable ht, string details, string material, string observe, string general, string accumulate, 
            string Diagnosis, ref string codes)
        {
            // Each key is a new StringBuilder, so entries stay distinct by reference even when two
            // statements have identical text. The whole set of statements is executed together at
            // the ExecuteNonQuery call below.
            Dictionary<StringBuilder, SqlParameter[]> sqlDict = new Dictionary<StringBuilder, SqlParameter[]>();
            // An empty key marks a new prescription. For an edit, ht must already carry the
            // existing wNum, because the update, the stock procedures and the item rows all read
            // ht["wNum"] rather than key.
            if (string.IsNullOrEmpty(key))
            {
                // Both identifiers are derived from the current maximum values in tb_Western
                // before the insert is queued.
                ht["wCode"] = GetCode();
                ht["wNum"] = GetNum();
                ht["wCreateMan"] = SessionHelper.GetSessionUser().Name;

                // The insert statement and its parameters are both built from the same hashtable,
                // so every key in ht becomes a column of the new row.
                sqlDict.Add(SqlServerHelperExpand.InsertSql("tb_Western", ht), ht.GetParameter());

                //常用诊断
                if (!string.IsNullOrEmpty(Diagnosis))
                {
                    // The usage counter of a frequent diagnosis is updated immediately, outside
                    // the queued batch. It therefore stays incremented even if the batch later
                    // fails.
                    string diagSql = " update tb_Diagnosis set dUseFrequency+=1 where dDiagnosis='{0}' ";
                    diagSql = string.Format(diagSql, EscapeSql(Diagnosis));
                    SqlServerHelper.ExecuteNonQuery(diagSql);
                }
            }
            else
            {
                ht["wUpdateMan"] = SessionHelper.GetSessionUser().Name;
                ht["wUpdateDate"] = DateTime.Now;

                // UpdateSql uses wNum as the key column of the update.
                sqlDict.Add(SqlServerHelperExpand.UpdateSql("tb_Western", "wNum", ht), ht.GetParameter());

            }

            //先加回库存再删除处方药品
            if (!string.IsNullOrEmpty(key))
            {
                // For an edit, this call runs before the batch and adds the stock of the
                // prescription's current items back, because those items are about to be deleted
                // and re-inserted. The catch block below reverses it if the batch throws.
                SqlServerHelper.ExecuteProcHaveReturn("pro_InventoryForRecipe", new SqlParameter("@type", "增加"), new SqlParameter("@num", ht["wNum"]));            
            }

            //再插入药品列表
            sqlDict.Add(SqlServerHelperExpand.DeleteSql("tb_WesternList", "wNum"), new SqlParameter[] { new SqlParameter("@wNum", ht["wNum"]) });
            // The queued delete empties the item list for this wNum before the new items are
            // inserted. For a new prescription it matches no rows.
            if (!string.IsNullOrEmpty(details))
            {
                // Items are separated by DataSplitChar[1], and fields within an item by
                // DataSplitChar[0]. Each item must have at least twelve fields (indexes 0 to 11),
                // or the indexing below throws IndexOutOfRangeException.
                string[] listArr = details.Split(CommonHelper.DataSplitChar[1]);
                foreach (string info in listArr)
                {
                    //传过来的字符串：药品名+规格+单位+份量+实际数量+用法+批号+有效期+单价+药品类型+药品编号
                    string[] infoArr = info.Split(CommonHelper.DataSplitChar[0]);

                    // Each item gets its own hashtable, which carries the header's wNum so that
                    // the rows link to the prescription.
                    Hashtable htlist = new Hashtable();
                    htlist.Add("wNum", ht["wNum"]);
                    htlist.Add("wName", infoArr[0]);
                    htlist.Add("wSpec", infoArr[1]);
                    htlist.Add("wUnit", infoArr[2]);
                    //西药有份量，中药不需要份量
                    if (category == "西药")
                        htlist.Add("wTotal", infoArr[3]);
                    else
                        htlist.Add("wTotal", "0");
                    htlist.Add("wReal", infoArr[4]);
                    htlist.Add("wUsage", infoArr[5]);
                    // Field 6 is stored as the injection flag, so batch, validity, price, type and
                    // code are read from fields 7 to 11.
                    htlist.Add("wIsInjection", infoArr[6]);
                    htlist.Add("wBatch", infoArr[7]);
                    htlist.Add("wValid", infoArr[8]);
                    htlist.Add("wPrice", infoArr[9]);
                    htlist.Add("wType", infoArr[10]);
                    htlist.Add("wCode", infoArr[11]);

                    // Each item insert is queued after the delete of the same batch.
                    sqlDict.Add(SqlServerHelperExpand.InsertSql("tb_WesternList", htlist), htlist.GetParameter());
                }
            }

            
            int result;
            try
            {
                // The count returned for the whole dictionary decides below whether the stock,
                // return-value and cost steps run.
                result = SqlServerHelper.ExecuteNonQuery(sqlDict);
            }
            catch
            {
                //保存失败，药品列表已回滚：把先加回的库存再减掉
                if (!string.IsNullOrEmpty(key))
                    SqlServerHelper.ExecuteProcHaveReturn("pro_InventoryForRecipe", new SqlParameter("@type", "减少"), new SqlParameter("@num", ht["wNum"]));
                // For an edit, the stock added back before the batch is taken out again ("减少") so
                // inventory matches the unchanged items. A new prescription skips this because
                // nothing was added. Rethrowing passes the original exception to the caller.
                throw;
            }
            // A positive count leads to three steps: the stock for the saved items is taken out,
            // codes is set to wCode, the first split character and wNum joined together, and the
            // cost is calculated. A count of 0 skips all three.
            if (result > 0)
            {
                //修改库存
                SqlServerHelper.ExecuteProcHaveReturn("pro_InventoryForRecipe", new SqlParameter("@type", "减少"), new SqlParameter("@num", ht["wNum"]));

                //返回病历号
                codes = ht["wCode"].ToString() + CommonHelper.DataSplitChar[0].ToString() + ht["wNum"].ToString();

                //计算费用,只有总费用，其他费用由管理员手动修改
                if (string.IsNullOrEmpty(material))
                    material = "0";
                // Empty fees become "0", so that each procedure parameter receives numeric text
                // rather than an empty string.
                if (string.IsNullOrEmpty(observe))
                    observe = "0";
                if (string.IsNullOrEmpty(general))
                    general = "0";
                if (string.IsNullOrEmpty(accumulate))
                    accumulate = "0";

                // The prescription number and the four fees are passed to pro_CalculateCost as
                // string-valued parameters.
                SqlServerHelper.ExecuteProcHaveReturn("pro_CalculateCost",
                    new SqlParameter("@num", ht["wNum"]),      //处方号
                    new SqlParameter("@observe", observe),      //留观费
                    new SqlParameter("@material", material),    //材料费
                    new SqlParameter("@accumulate", accumulate),    //挂号费
                    new SqlParameter("@general", general));     //一般费
            }


            // The caller receives the batch's affected-row count. Only codes, passed by reference,
            // carries the generated identifiers back.
            return result;
        }


        /// <summary>
        /// 西药和治疗表中查询西药和检查
        /// </summary>
        /// <param name="userInput"></param>
        /// <returns></returns>
        public DataTable QueryWesternDrugAndTreat(string userInput)
        {
            // Combines stocked Western drugs with level-2 treatment items labelled as checks. For
            // each code and batch, only the inventory row that has the earliest iValid is kept,
            // and only when state is 0 and iUsable is positive. The union takes its column names
            // from the first select, so tName and tSimple appear as dName and dSimpleCode, and the
            // outer LIKE filter applies to both halves. Check rows carry tID as the code, 0 as the
            // amount and blanks for batch and validity.
            string sql = @"select * from 
( select '药品' as flag,dName,dSpec,dUnit,dSimpleCode,iBatch,iValid,iUsable as iAmount,iCode,iPrice
from tb_Inventory i
inner join tb_Drug
on tb_Drug.dCode=i.iCode 
where state=0 
and iID=(select top 1 iID from  tb_Inventory where tb_Inventory.iCode=i.iCode and tb_Inventory.iBatch=i.iBatch order by iValid)
and dCategory='西药' and iUsable>0
union all
select '检查',tName,'',tUnit,isnull(tSimple,''),'','',0,tID,tPrice from tb_Treat where tLevel=2
) a
where a.dName like '%{0}%' or a.dSimpleCode like '%{0}%'
";
            // Only quotes are escaped, so % and _ in the input keep their LIKE meaning. An empty
            // input matches every row whose name or simple code is not null.
            sql = string.Format(sql, EscapeSql(userInput));

            return SqlServerHelper.GetDataSet(sql).Tables[0];
        }

        /// <summary>
        /// 中药
        /// </summary>
        /// <param name="userInput"></param>
        /// <returns></returns>
        public DataTable QueryChineseDrug(string userInput)
        {
            // Uses the same drug half as the Western lookup, but for Chinese-medicine stock, and
            // adds no check items.
            string sql = @"select * from 
(
select '药品' as flag,dName,dSpec,dUnit,dSimpleCode,iBatch,iValid,iUsable as iAmount,iCode,iPrice
from tb_Inventory i
inner join tb_Drug
on tb_Drug.dCode=i.iCode 
where state=0 
and iID=(select top 1 iID from  tb_Inventory where tb_Inventory.iCode=i.iCode and tb_Inventory.iBatch=i.iBatch order by iValid)
and dCategory='中药' and iUsable>0
) a
where a.dName like '%{0}%' or a.dSimpleCode like '%{0}%'
";
            sql = string.Format(sql, EscapeSql(userInput));

            return SqlServerHelper.GetDataSet(sql).Tables[0];
        }








        /// <summary>
        /// 查询费用
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public Hashtable GetHashtableForCost(string key)
        {
            // Converts the single-row cost table for one prescription into a hashtable.
            return DataTableHelper.DataTableToHashtable(this.QueryForCost(key));
        }

        public DataTable QueryForCost(string num)
        {
            // cDrug and cCure add the Western and Chinese parts of each cost, and balance is
            // cAccount minus cAccumulate: an account of 120 with an accumulate of 20 gives a
            // balance of 100. A NULL operand makes that derived column NULL.
            string sql = " select *,(cWesternDrug+cChineseDrug) as cDrug,(cWesternCure+cChineseCure) as cCure,(cAccount-cAccumulate) as balance from tb_Cost where cNum='{0}' ";
            sql = string.Format(sql, EscapeSql(num));

            return SqlServerHelper.GetDataSet(sql).Tables[0];
        }


        /// <summary>
        /// 查询主表
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public DataTable Query(string num)
        {
            // An empty number leaves the query without a where clause, so every header row is
            // returned.
            string sql = " select * from tb_Western ";
            if (!string.IsNullOrEmpty(num))
            {
                sql += string.Format(" where wNum='{0}' ", EscapeSql(num));
            }

            return SqlServerHelper.GetDataSet(sql).Tables[0];
        }
       
        /// <summary>
        /// 确认收费
        /// </summary>
        /// <param name="num"></param>
        public int ConfirmCharge(string num)
        {
            // The session user and the server time from getdate() are written alongside the state.
            string sql = " update tb_Western set wChargeState='已收费',wChargeMan='{0}',wChargeDate=getdate() where wNum='{1}' ";
            sql = string.Format(sql, EscapeSql(SessionHelper.GetSessionUser().Name.ToString()), EscapeSql(num));

            return SqlServerHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 撤销收费
        /// </summary>
        /// <param name="num"></param>
        public int CancleCharge(string num)
        {
            // Reverting the charge also overwrites wChargeMan and wChargeDate, so they then record
            // who reverted the charge and when, not who collected it.
            string sql = " update tb_Western set wChargeState='未收费',wChargeMan='{0}',wChargeDate=getdate() where wNum='{1}' ";
            sql = string.Format(sql, EscapeSql(SessionHelper.GetSessionUser().Name.ToString()), EscapeSql(num));

            return SqlServerHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 确认发药
        /// </summary>
        /// <param name="num"></param>
        public int ConfirmDispensing(string num)
        {
            // Dispensing is stamped the same way as charging, with the session user and the server
            // time.
            string sql = " update tb_Western set wDispensingState='已发药',wDispensingMan='{0}',wDispensingDate=getdate() where wNum='{1}' ";
            sql = string.Format(sql, EscapeSql(SessionHelper.GetSessionUser().Name.ToString()), EscapeSql(num));

            return SqlServerHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 撤销发药
        /// </summary>
        /// <param name="num"></param>
        public int CancleDispensing(string num)
        {
            // The revert replaces the dispenser and the time with the current user and the current
            // server time.
            string sql = " update tb_Western set wDispensingState='未发药',wDispensingMan='{0}',wDispensingDate=getdate() where wNum='{1}' ";
            sql = string.Format(sql, EscapeSql(SessionHelper.GetSessionUser().Name.ToString()), EscapeSql(num));

            return SqlServerHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 确认处方
        /// </summary>
        /// <param name="num"></param>
        public int ConfirmRecipeCheck(string num)
        {
            string sql = " update tb_Western set wCheckState='已确认',wCheckMan='{0}',wCheckDate=getdate() where wNum='{1}' ";
            sql = string.Format(sql, EscapeSql(SessionHelper.GetSessionUser().Name.ToString()), EscapeSql(num));

            // The check-stock procedure runs only when the update matched a row. The number is
            // passed to it as a parameter.
            int result = SqlServerHelper.ExecuteNonQuery(sql);
            //执行存储过程，减虚拟药房库存
            if (result > 0)
            {
                SqlServerHelper.ExecuteProcHaveReturn("pro_InventoryForRecipeCheck", new SqlParameter("@num", num));
            }

            return result;
        }


        /// <summary>
        /// Builds printable &lt;li&gt; lines for a prescription's items. flag marks the start of a
        /// numbered group and i is the group number. A row with a usage ends its group with a usage
        /// line and advances i, and so does a check row. Other rows continue the current group as
        /// indented, unnumbered lines. isRecipe adds the specification and the quantity to each
        /// name.
        /// </summary>
        public string CreateContentForPrint(string num ,bool isRecipe)
        {
            string sql = " select * from tb_WesternList where wNum='{0}'  {1} order by wlID ";
            string strTotal = string.Empty;
            // strTotal is empty, so the {1} slot adds nothing to the query.
            sql = string.Format(sql, EscapeSql(num), strTotal);
            DataTable dtContent = SqlServerHelper.GetDataSet(sql).Tables[0];

            StringBuilder sbContent = new StringBuilder();
            int i = 1;
            bool flag = true;
            // hasinject is true only for the first row, so no separator is emitted before the
            // first item. On the non-recipe layout, each later numbered group is preceded by one
            // separator character.
            bool hasinject = true;
            if (dtContent != null && dtContent.Rows.Count > 0)
            {
                foreach (DataRow dr in dtContent.Rows)
                {
                    //加空格：中药和中药之间
                    if (flag && !isRecipe && hasinject == false)
                    {
                        sbContent.Append(CommonHelper.DataSplitChar[0]);
                    }

                    sbContent.Append("<li>");
                    if (flag)
                    {
                        sbContent.Append(i).Append(".");
                    }
                    else
                    {
                        // Rows that continue a group have no number and are indented by 1em
                        // instead. This span is closed near the end of the row.
                        sbContent.Append("<span style=\"padding-left:1em\">");
                    }
                    sbContent.Append(dr["wName"]);

                    //当是第二种处方笺时，药名+规格+数量
                    //当是第一种处方笺时，药名
                    if (isRecipe)
                    {
                        sbContent.Append("<span style=\"padding-left:2em\">");
                        sbContent.Append(dr["wSpec"]);
                        sbContent.Append("</span>");
                        //检查没有数量
                        if (dr["wType"].ToString() != "检查")
                        {
                            // Check rows get no multiplication sign before their total and unit.
                            sbContent.Append("&times;");
                        }
                        sbContent.Append("<span style='font-family:黑体;font-size:13pt;'>");
                        sbContent.Append(dr["wTotal"]);
                        sbContent.Append(dr["wUnit"]);
                        sbContent.Append("</span>");
                    }

                    //不是口服时，在下一行打印内容
                    if (dr["wUsage"].ToString().Length == 0 || dr["wUsage"].ToString().IndexOf("口服") == -1)
                    {
                        if (isRecipe)
                            sbContent.Append("<span style=\"padding-left:2em\">");
                        else
                            sbContent.Append("<span style=\"padding-left:1em\">");
                        //认定药之间换行至：比药前面序号多5格
                        sbContent.Append(dr["wReal"]);
                        sbContent.Append("</span>");
                    }
                    // Closes the indent span that was opened for an unnumbered row.
                    if (!flag)
                    {
                        sbContent.Append("</span>");
                    }
                    sbContent.Append("</li>");
                    flag = false;

                    //结束后，另起一行
                    if (dr["wUsage"].ToString().Length != 0)
                    {
                        // Trace for a non-recipe row A with usage "口服", followed by row B: A
                        // produces "<li>1.A</li>", then "<li>用法：" with its wReal and usage, and i
                        // becomes 2. B is preceded by the separator and begins "<li>2.B".
                        sbContent.Append("<li>");
                        if (isRecipe)
                        {
                            sbContent.Append("<span style=\"padding-left:2em\">");
                        }
                        else
                        { 
                            sbContent.Append("<span style=\"padding-left:1em\">");            
                        }
                        sbContent.Append("用法：");
                        sbContent.Append("</span>");

                        //口服时，在本行打印内容
                        if (dr["wUsage"].ToString().IndexOf("口服") != -1)
                        {
                            sbContent.Append("<span style=\"padding-right:2em\">");
                            sbContent.Append(dr["wReal"]);
                            sbContent.Append("</span>");
                        }

                        sbContent.Append(dr["wUsage"]);
                        sbContent.Append("</li>");

                        // Setting flag and incrementing i ends the group, so the next row is
                        // numbered.
                        flag = true;
                        i++;
                    }

                    //检查项目，外敷
                    if (dr["wType"].ToString() == "检查")
                    {
                        // A check item closes its group even when it has no usage.
                        flag = true;
                        i++;
                    }
                    
                    // After the first row, separators are allowed before later groups.
                    hasinject = false;
                }
            }
            return sbContent.ToString();
        }

        /// <summary>
        /// Lays the herb items out as a table with three cells per row, each cell holding name,
        /// wReal and unit. It then adds one line from the header giving the dose count (wAmount)
        /// and the main usage.
        /// </summary>
        public string CreateContentForChinese(string num)
        {
            string sql = " select * from tb_WesternList where wNum='{0}' order by wlID ";
            sql = string.Format(sql, EscapeSql(num));
            //查询草药时使用
            DataTable dtContent = SqlServerHelper.GetDataSet(sql).Tables[0];

            StringBuilder sbContent = new StringBuilder();
            int perCount = 3;  //每行显示3个药品
            int curCount = 0;
            bool flag = true;
            if (dtContent != null && dtContent.Rows.Count > 0)
            {
                sbContent.Append("<table class='datatable'>"); 
                foreach (DataRow dr in dtContent.Rows)
                {
                    if (curCount == 0)
                    {
                        sbContent.Append("<tr>");
                    }
                    sbContent.Append("<td>");

                    // The first cell of each table row shows the name plainly; the other cells
                    // indent it by 2em.
                    if (flag)
                        sbContent.Append(dr["wName"]);
                    else
                    {
                        sbContent.Append("<span style=\"padding-left:2em\">");
                        sbContent.Append(dr["wName"]);
                        sbContent.Append("</span>");
                    }
                    sbContent.Append("<span style=\"padding-left:1em\">");
                    sbContent.Append(dr["wReal"]);
                    sbContent.Append("</span>");
                    //单位
                    sbContent.Append("<span style=\"padding-left:1em\">");
                    sbContent.Append(dr["wUnit"]);
                    sbContent.Append("</span>");

                    sbContent.Append("</td>");
                    curCount++;
                    flag = false;
                    

                    // A full row is closed, and the counters reset so that the next cell opens a
                    // new row.
                    if (curCount == perCount)
                    {
                        sbContent.Append("</tr>");
                        curCount = 0;
                        flag = true;
                    } 
                }
                //处理漏打印
                if (curCount != 0 && curCount != perCount)
                {
                    // Pads an incomplete last row with empty cells. Seven items, for example, give
                    // rows of 3, 3 and 1, and the last row gets two empty cells.
                    for (int j = curCount; j < perCount; j++)
                    {
                        sbContent.Append("<td>")
                            .Append("</td>");
                    }
                    sbContent.Append("</tr>");
                }

                // A row of three empty cells is always added after the items.
                sbContent.Append("<tr><td></td><td></td><td></td></tr>");
                sbContent.Append("</table>");
            }

            //用法
            string usageSql = " select * from tb_Western where wNum='{0}' ";
            usageSql = string.Format(usageSql, EscapeSql(num));
            DataTable dtUsage = SqlServerHelper.GetDataSet(usageSql).Tables[0];
            // The usage line is added after the table whenever the header exists, even when there
            // are no items.
            if (dtUsage != null && dtUsage.Rows.Count > 0)
            {
                DataRow dr = dtUsage.Rows[0];
                sbContent.AppendFormat("<li><span style=\"padding-left:2em\">取</span>{0}剂、{1}</li>",
                    dr["wAmount"], dr["wMainUsage"]);
            }

            return sbContent.ToString();
        }









        /// <summary>
        /// 分页查询-历史处方
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="rowCount"></param>
        /// <returns></returns>
        public DataTable QueryForHistory(string category, string name, string drugname, string man,
            string start, string end,
            int pageSize, int pageIndex, out int rowCount)
        {
            // Category is always passed to GetLikeString here, unlike in Query. Name filters the
            // patient on tb_Western, drugname filters items on tb_WesternList, and man filters the
            // checker.
            string condition = string.Empty;
            condition += CommonHelper.GetLikeString("wCategory", category);
            condition += CommonHelper.GetLikeString("tb_Western.wName", name);
            condition += CommonHelper.GetLikeString("tb_WesternList.wName", drugname);
            condition += CommonHelper.GetLikeString("wCheckMan", man);

            //时间
            condition += CommonHelper.GetBetweenTime("wDate", start, end);

            //固定为三个条件
            condition += " and wChargeState='已收费' ";
            // The history only includes prescriptions that are charged, confirmed and dispensed.
            condition += " and wCheckState='已确认' ";
            condition += " and wDispensingState='已发药' ";

            // The left join yields one row per item. The aliases Num, Name and wlName separate the
            // header columns from the item columns that share their names. Paging is ordered on
            // wDate.
            return SqlServerHelperExpand.QueryForDesc("wId,tb_Western.wNum as Num,tb_Western.wName as Name,wDate,wDoctor,wDiagnosis,tb_WesternList.wCode,tb_WesternList.wName as wlName,wBatch,wValid,wSpec,wUnit,wTotal,wReal,wUsage,wPrice,wCategory,wCheckMan",
                "tb_Western left join  tb_WesternList on tb_Western.wNum=tb_WesternList.wNum ", "",
                condition, " wDate",
                pageSize, pageIndex, out rowCount);
        }


        /// <summary>
        /// 查询合计费用
        /// </summary>
        /// <param name="num">病历号</param>
        /// <param name="isNoCheck">未审方</param>
        /// <param name="isNoDispensing">未发药</param>
        /// <param name="start">开始时间</param>
        /// <param name="end">结束时间</param>
        /// <returns></returns>
        public string QueryTotalMoney(string num, string isNoCheck, string isNoDispensing, string start, string end)
        {
            // "0" is the fallback. The sum query always returns one row, however, so this value is
            // replaced whenever the query succeeds.
            string result = "0";

            string condition = string.Empty;
            //处方号
            condition += CommonHelper.GetLikeString("wNum", num);

            //未审方
            if (isNoCheck == "1")
            {
                condition += CommonHelper.GetEqualString("wCheckState", "未确认");
            }

            //未发药
            if (isNoDispensing == "已发药")
            {
                condition += CommonHelper.GetEqualString("wDispensingState", "已发药");
            }

            //时间
            condition += CommonHelper.GetBetweenTime("wDate", start, end);

            // where 1=1 gives the appended fragments a clause to continue. cReal is summed from
            // the joined tb_Cost rows.
            string sql = @" select sum(cReal)as totalMoney
 from tb_Western left join tb_Cost on tb_Western.wNum=tb_Cost.cNum where 1=1 {0}";
            sql = string.Format(sql, condition);

            DataTable dt = SqlServerHelper.GetDataSet(sql).Tables[0];
            if (dt != null && dt.Rows.Count > 0)
            {
                // When no rows match, SUM is NULL, and DBNull converts to an empty string, so the
                // method returns "" rather than "0".
                result = dt.Rows[0]["totalMoney"].ToString();
            }
            return result;
        }

        /// <summary>
        /// 保存打印状态
        /// </summary>
        /// <param name="num"></param>
        public void UpdatePrintStatus(string num)
        {
            // The print time is the client's DateTime.Now, formatted in the current culture and
            // written as text. The other status methods use the server's getdate() instead.
            string UserName = SessionHelper.GetSessionUser().Name.ToString();
            string PrintTime = DateTime.Now.ToString();
            string sql = @"update tb_Western set wPrintState='已打印',wPrintMan='{0}',wPrintDate='{1}' where wNum='{2}'";
            sql = string.Format(sql, EscapeSql(UserName), EscapeSql(PrintTime), EscapeSql(num));
            SqlServerHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 检查唯一打印状态
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public string QueryPrintStatus(string num)
        {
            // A single space is returned when no header matches. A header with a NULL print state
            // yields an empty string.
            string result = " ";
            string sql = "select wPrintState,* from tb_Western where wNum='{0}'";
            sql = string.Format(sql, EscapeSql(num));
            DataTable dt = SqlServerHelper.GetDataSet(sql).Tables[0];
            if (dt != null && dt.Rows.Count > 0)
            {
                result = dt.Rows[0]["wPrintState"].ToString();
            }
            return result;
        }

        /// <summary>
        /// 统计药单总费用
        /// </summary>
        /// <param name="price">单价</param>
        /// <param name="amount">数量</param>
        /// <returns></returns>
        public string countTotal(string price,string amount)
        {
            string result = string.Empty;
            decimal priceValue;
            decimal amountValue;
            // NumberStyles.Number with the invariant culture accepts a leading sign, a dot as the
            // decimal separator and comma group separators. If either input fails to parse, the
            // method returns an empty string without querying.
            if (!decimal.TryParse(price, NumberStyles.Number, CultureInfo.InvariantCulture, out priceValue)
                || !decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out amountValue))
            {
                return result;
            }
            // The SQL variables are decimal(18,2), so each input is rounded to two places on
            // assignment. A price of 12.5 and an amount of 3 give 37.50, and isnull turns a NULL
            // product into 0.
            string sql = @"declare @cDrug decimal(18,2),@price decimal(18,2),@amount decimal(18,2)
                            set @price={0}
                            set @amount={1}
                            set @cDrug=SUM(@price*@amount)
                            select isnull(@cDrug,0) as cDrug";
            // Invariant formatting writes the parsed numbers with a dot separator, whatever the
            // thread culture, so the SQL literals read as numbers.
            sql = string.Format(sql, priceValue.ToString(CultureInfo.InvariantCulture), amountValue.ToString(CultureInfo.InvariantCulture));
            DataTable dt = SqlServerHelper.GetDataSet(sql).Tables[0];
            if (dt != null && dt.Rows.Count > 0)
            {
                result = dt.Rows[0]["cDrug"].ToString();
            }
            return result;
        }
    }
}
