/*
 * Manages loss records kept as a tb_Loss header, identified by lNum, with detail lines in
 * tb_LossList. Listing and history queries build filter text through CommonHelper and page through
 * SqlServerHelperExpand. Save collects the header write, a delete of the existing lines and one
 * insert per line, then hands them to SqlServerHelper.ExecuteNonQuery in a single call. Amounts
 * are converted by DrugDAL when saved and by dbo.f_CalculateAmount when read, and Confirm passes a
 * record to the pro_LossConfirm procedure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Common.SysDataBase;
using Common.SysPage;

namespace DAL
{
    public class LossDAL
    {
        /// <summary>
        /// Used by Save to turn each entered amount into the value stored in llAmount.
        /// </summary>
        DrugDAL drugDAL = new DrugDAL();

        /// <summary>
        /// 转义单引号
        /// </summary>
        private static string SqlText(object value)
        {
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        public Hashtable GetHashtableById(string key)
        {
            // Both {0} slots take the same number, so the header row comes back with the sum of
            // its lines' llMoney as an extra totalMoney column.
            string querySql = @" select tb_Loss.*,(select sum(llMoney) from tb_LossList where lNum='{0}') as totalMoney from tb_Loss where lNum='{0}'";
            querySql = string.Format(querySql, SqlText(key));
            return Common.SysData.DataTableHelper.DataTableToHashtable(SqlServerHelper.GetDataSet(querySql).Tables[0]);
        }

        public string GetNum()
        {           
            // Generates the next lNum value with the SH prefix argument; Save calls it only for
            // new records.
            return SqlServerHelperExpand.GetAutoNum("tb_Loss", "lNum", "SH");
        }

        public DataTable Query(string warehouse, string num, string start, string end, int pageSize, int pageIndex, out int rowCount)
        {
            string strWhere = string.Empty;
            strWhere += CommonHelper.GetLikeString("lWarehouse", warehouse);
            strWhere += CommonHelper.GetLikeString("lNum", num);
            strWhere += CommonHelper.GetBetweenTime("lDate", start, end);
            return SqlServerHelperExpand.QueryForDesc("*", "tb_Loss", "", strWhere, "lNum", pageSize, pageIndex, out rowCount);
        }

        public DataTable QueryForConfirm(string warehouse, string num, string isConfirm, string start, string end, int pageSize, int pageIndex, out int rowCount)
        {
            string strWhere = string.Empty;
            strWhere += CommonHelper.GetLikeString("lWarehouse", warehouse);
            strWhere += CommonHelper.GetLikeString("lNum", num);
            // Only the value "1" adds a filter, and it keeps unconfirmed records (lConfirm = 0);
            // any other value lists both states.
            if (isConfirm == "1")
            {
                strWhere += CommonHelper.GetEqualString("lConfirm", "0");//1:是  0：否
            }
            strWhere += CommonHelper.GetBetweenTime("lDate", start, end);
            return SqlServerHelperExpand.QueryForDesc("*", "tb_Loss", "", strWhere, "lDate", pageSize, pageIndex, out rowCount);
        }

        public DataTable QueryDetails(string num)
        {           
            // The left join keeps lines whose code has no tb_Drug row, with the drug columns null;
            // llAmount is shown through dbo.f_CalculateAmount rather than as stored.
            string querySql = "select llCode,dName,dSpec,dSubsection,dType,dMaterial,dFactory,llBatch,llValid,llPurchasePrice,llPrice,[dbo].[f_CalculateAmount](llCode,llAmount)as llAmount,llMoney,llRemark from tb_LossList left join tb_Drug on tb_LossList.llCode=tb_Drug.dCode where tb_LossList.lNum='{0}'";            
            querySql = string.Format(querySql, SqlText(num));
            return SqlServerHelper.GetDataSet(querySql).Tables[0];
        }

        public int Delete(string num)
        {
            string deleteSql = @" delete from tb_Loss where lNum='{0}' ";
            deleteSql = string.Format(deleteSql, SqlText(num));
            return SqlServerHelper.ExecuteNonQuery(deleteSql);
        }
        //保存
        public int Save(string key, Hashtable ht, string details)
        {
            // Each key is a new StringBuilder compared by reference, so statements with identical
            // text still get separate entries; they are added header first, then the line delete,
            // then the line inserts.
            Dictionary<StringBuilder, SqlParameter[]> dic = new Dictionary<StringBuilder, SqlParameter[]>();
            // A new record has its number written into ht before any SQL is built, so the header
            // insert and every detail row share it; an update relies on ht already holding lNum.
            if (string.IsNullOrEmpty(key))
            {
                ht["lNum"] = GetNum();
                dic.Add(SqlServerHelperExpand.InsertSql("tb_Loss", ht), SqlServerHelperExpand.GetParameter(ht));
            }
            else
            {
                dic.Add(SqlServerHelperExpand.UpdateSql("tb_Loss", "lNum", ht), SqlServerHelperExpand.GetParameter(ht));
            }
            //相关的明细信息
            dic.Add(SqlServerHelperExpand.DeleteSql("tb_LossList", "lNum"), new SqlParameter[] { new SqlParameter("@lNum", ht["lNum"]) });
            // The delete of this number's existing lines was added before these inserts, so saving
            // replaces the whole set of lines; with empty details the record ends up with none.
            if (!string.IsNullOrEmpty(details))
            {
                // Rows are split on DataSplitChar[1] and cells on DataSplitChar[0]; each row must
                // supply seven cells in the order code, batch, valid, purchase price, price,
                // amount, remark, or the indexing throws.
                string[] arr = details.Split(CommonHelper.DataSplitChar[1]);
                foreach (string s in arr)
                {
                    string[] cells = s.Split(CommonHelper.DataSplitChar[0]);
                    Hashtable htDetails = new Hashtable();
                    htDetails.Add("lNum", ht["lNum"]);
                    htDetails.Add("llCode", cells[0]);
                    htDetails.Add("llBatch", cells[1]);
                    htDetails.Add("llValid", cells[2]);
                    htDetails.Add("llPurchasePrice", cells[3]);
                    htDetails.Add("llPrice", cells[4]);
                    htDetails.Add("llAmount", drugDAL.CalculateAmountToInt(cells[0], cells[5]));
                    htDetails.Add("llRemark", cells[6]);
                    dic.Add(InsertSql("tb_LossList", htDetails), SqlServerHelperExpand.GetParameter(htDetails));
                }
            }
            // Runs the whole collected set in one call and returns the helper's result.
            return SqlServerHelper.ExecuteNonQuery(dic);
        }

        private StringBuilder InsertSql(string tableName, Hashtable ht)
        {
            StringBuilder insertSql = new StringBuilder();
            insertSql.Append(" Insert Into ");
            insertSql.Append(tableName);
            insertSql.Append("(");
            StringBuilder insertParam = new StringBuilder();
            StringBuilder insertKey = new StringBuilder();
            foreach (string key in ht.Keys)
            {
                insertKey.Append("," + key);
                insertParam.Append(",@" + key);
            }
            // An empty Hashtable leaves insertKey empty, and Substring(1, -1) then throws.
            insertSql.Append(insertKey.ToString().Substring(1, insertKey.ToString().Length - 1));
            insertSql.Append(",llMoney) Values (");
            insertSql.Append(insertParam.ToString().Substring(1, insertParam.ToString().Length - 1));
            insertSql.Append(",dbo.f_CalculateQuantum(@llCode,@llAmount,@llPurchasePrice)");
            insertSql.Append(")");
            return insertSql;
        }

        public int Confirm(string num, string man)
        {
            // Passes the number and the confirming person to pro_LossConfirm and returns whatever
            // the helper reports.
            return SqlServerHelper.ExecuteProcHaveReturn("pro_LossConfirm", new SqlParameter[] { new SqlParameter("@num", num) ,new SqlParameter("@man",man)});
        }

        public DataSet QueryForPrint(string num)
        {
            // Two SELECTs in one batch give a DataSet whose first table is the header and second
            // the lines; the inner join with state=0 drops lines whose drug row is missing or has
            // another state.
            string querySql = @" select * from tb_Loss where lNum='{0}'  select * from tb_LossList inner join tb_Drug on tb_Drug.dCode=tb_LossList.llCode  where lNum='{0}' and tb_Drug.state=0 ";
            querySql = string.Format(querySql, SqlText(num));
            return SqlServerHelper.GetDataSet(querySql);
        }

        //历史记录
        public DataTable QueryForHistory(string warehouse, string num, string Reason, string man, string name, string factory, string start, string end, int pageSize, int pageIndex, out int rowCount)
        {
            string strWhere = string.Empty;
            strWhere += CommonHelper.GetLikeString("lWarehouse", warehouse);
            strWhere += CommonHelper.GetLikeString("tb_Loss.lNum", num);
            strWhere += CommonHelper.GetLikeString("lReason", Reason);
            strWhere += CommonHelper.GetLikeString("lMan", man);
            strWhere += CommonHelper.GetLikeString("dName", name);
            strWhere += CommonHelper.GetLikeString("dFactory", factory);
            strWhere += CommonHelper.GetBetweenTime("lDate", start, end);
            // Lists confirmed records only; tb_Loss.lNum is qualified and aliased as Num because
            // tb_LossList also has an lNum column.
            strWhere += " and lConfirm=1 ";
            return SqlServerHelperExpand.QueryForDesc("lID,tb_Loss.lNum as Num,lWarehouse,lDate,llCode,dName,dSpec,dSubsection,dType,dMaterial,dFactory,llBatch,llValid,llPurchasePrice,llPrice,[dbo].[f_CalculateAmount](llCode,llAmount)as llAmount,llMoney,lReason,lMan,llRemark", "tb_LossList left join tb_Drug on tb_LossList.llCode=tb_Drug.dCode left join tb_Loss on tb_LossList.lNum=tb_Loss.lNum ", "", strWhere," lDate", pageSize, pageIndex, out rowCount);
        }

        /// <summary>
        /// 报损合计总金额
        /// </summary>
        /// <param name="warehouse"></param>
        /// <param name="num"></param>
        /// <param name="Reason"></param>
        /// <param name="man"></param>
        /// <param name="name"></param>
        /// <param name="factory"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public string QueryTotalMoney(string warehouse, string num, string Reason, string man, string name, string factory, string start, string end)
        {
            string totalMoney = "0";
            string query = string.Empty;
            query += " and tb_Drug.State=0 ";
            query += CommonHelper.GetLikeString("lWarehouse", warehouse);
            query += CommonHelper.GetLikeString("tb_Loss.lNum", num);
            query += CommonHelper.GetLikeString("lReason", Reason);
            query += CommonHelper.GetLikeString("lMan", man);
            query += CommonHelper.GetLikeString("dName", name);
            query += CommonHelper.GetLikeString("dFactory", factory);
            query += CommonHelper.GetBetweenTime("lDate", start, end);
            query += " and lConfirm=1 ";
            // Uses the same filters as QueryForHistory plus tb_Drug.State=0, and sums llMoney
            // converted to decimal(18,2).
            string querySql = @" select sum(Convert(decimal(18,2),llMoney)) as totalMoney
from tb_LossList inner join tb_Drug on tb_Drug.dCode=tb_LossList.llCode left join tb_Loss on  tb_Loss.lNum=tb_LossList.lNum where 1=1 {0}";
            querySql = string.Format(querySql, query);

            DataTable dt = SqlServerHelper.GetDataSet(querySql).Tables[0];
            if (dt != null && dt.Rows.Count > 0)
            {
                // With no matching lines SUM returns NULL, so the row holds DBNull and the result
                // is an empty string; "0" is kept only if no row comes back at all.
                totalMoney = dt.Rows[0]["totalMoney"].ToString();
            }
            return totalMoney;
        }
    }
}
