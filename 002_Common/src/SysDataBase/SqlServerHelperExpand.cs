/*
 * Builds and runs SQL from a Hashtable whose keys are column names: each key appears in the text
 * both as a column and as an @parameter, and its value is sent as that parameter. GetHashtableById
 * reads one row into such a Hashtable, and Submit_AddOrEdit writes one back, inserting when no key
 * value is given. Table and column names and the where, join and order-by fragments are placed
 * into the SQL text as given.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Common.SysData;
using Common.SysPage;

namespace Common.SysDataBase
{
    public static class SqlServerHelperExpand
    {
        /// <summary>
        /// 新增语句：Insert Into 表(k1,k2) Values (@k1,@k2)
        /// </summary>
        public static StringBuilder InsertSql(string tableName, Hashtable ht)
        {
            // The column list and the parameter list come from the same keys array, so their
            // orders match: keys dCode,dName give (dCode,dName) Values (@dCode,@dName).
            string[] keys = ht.Keys.Cast<string>().ToArray();
            return new StringBuilder(" Insert Into " + tableName + "(" + string.Join(",", keys) + ") Values (@" + string.Join(",@", keys) + ")");
        }

        /// <summary>
        /// 修改语句：主键以外的键都更新
        /// </summary>
        public static StringBuilder UpdateSql(string tableName, string pkName, Hashtable ht)
        {
            // The key comparison is case-sensitive, and a key equal to pkName, if present, is used
            // only in the Where clause.
            string[] sets = ht.Keys.Cast<string>().Where(key => key != pkName).Select(key => key + "=@" + key).ToArray();
            return new StringBuilder(" Update " + tableName + " Set " + string.Join(",", sets) + " Where " + pkName + "=@" + pkName);
        }

        /// <summary>
        /// 删除语句
        /// </summary>
        public static StringBuilder DeleteSql(string tableName, string pkName)
        {
            return new StringBuilder(" Delete From " + tableName + " Where " + pkName + "=@" + pkName);
        }

        /// <summary>
        /// Hashtable转成参数
        /// </summary>
        public static SqlParameter[] GetParameter(this Hashtable ht)
        {
            // Null values become DBNull.Value because SqlClient treats a parameter whose Value is
            // null as not supplied.
            return ht.Keys.Cast<string>().Select(key => new SqlParameter("@" + key, ht[key] ?? DBNull.Value)).ToArray();
        }

        /// <summary>
        /// 主键值为空时新增，否则修改
        /// </summary>
        public static bool Submit_AddOrEdit(string tableName, string pkName, string pkVal, Hashtable ht)
        {
            if (string.IsNullOrEmpty(pkVal))
            {
                return SqlServerHelper.ExecuteNonQuery(InsertSql(tableName, ht).ToString(), CommandType.Text, GetParameter(ht)) > 0;
            }
            // Working on a clone leaves the key out of the caller's Hashtable, while the copy
            // carries pkName, so UpdateSql and GetParameter both produce @pkName.
            Hashtable htEdit = (Hashtable)ht.Clone();
            htEdit[pkName] = pkVal;
            return SqlServerHelper.ExecuteNonQuery(UpdateSql(tableName, pkName, htEdit).ToString(), CommandType.Text, GetParameter(htEdit)) > 0;
        }

        /// <summary>
        /// 根据主键获取Hashtable
        /// </summary>
        public static Hashtable GetHashtableById(string tableName, string pkName, string pkVal)
        {
            string sql = "select * from " + tableName + " where " + pkName + "=@" + pkName;
            // When no row matches, the result is an empty Hashtable, not null.
            return DataTableHelper.DataTableToHashtable(SqlServerHelper.GetDataSet(sql, new SqlParameter("@" + pkName, pkVal)).Tables[0]);
        }

        /// <summary>
        /// 第一行第一列的值
        /// </summary>
        public static T GetOnlyValue<T>(string sql)
        {
            return CommonHelper.ConTo<T>(SqlServerHelper.ExecuteScalar(sql, CommandType.Text));
        }

        /// <summary>
        /// 自动编号：前缀+yyyyMMdd+4位流水号
        /// </summary>
        public static string GetAutoNum(string tableName, string column, string prefix)
        {
            string head = prefix + DateTime.Now.ToString("yyyyMMdd");
            string sql = "select max(" + column + ") from " + tableName + " where " + column + " like @head";
            // max() compares the values as text, which orders the serial numbers correctly only
            // while they all have four digits.
            string max = CommonHelper.ConTo<string>(SqlServerHelper.ExecuteScalar(sql, CommandType.Text, new SqlParameter("@head", head + "%")));
            // If the largest match ends in 0041, next is 42 and the result ends in 0042; with no
            // match it ends in 0001. The text after the head must be all digits, or
            // Convert.ToInt32 throws.
            int next = string.IsNullOrEmpty(max) ? 1 : Convert.ToInt32(max.Substring(head.Length)) + 1;
            return head + next.ToString("0000");
        }

        /// <summary>
        /// 分页查询（升序）
        /// </summary>
        public static DataTable QueryForAsc(string fields, string tableName, string join, string strWhere, string orderBy, int pageSize, int pageIndex, out int rowCount)
        {
            return QueryForPage(fields, tableName, join, strWhere, orderBy + " asc", pageSize, pageIndex, out rowCount);
        }

        /// <summary>
        /// 分页查询（降序）
        /// </summary>
        public static DataTable QueryForDesc(string fields, string tableName, string join, string strWhere, string orderBy, int pageSize, int pageIndex, out int rowCount)
        {
            // With a list such as a,b only the last column gets desc.
            return QueryForPage(fields, tableName, join, strWhere, orderBy + " desc", pageSize, pageIndex, out rowCount);
        }

        private static DataTable QueryForPage(string fields, string tableName, string join, string strWhere, string orderBy, int pageSize, int pageIndex, out int rowCount)
        {
            // join goes before where and strWhere after where 1=1, so strWhere must be empty or
            // start with and; only @start and @end are sent as parameters.
            string from = " from " + tableName + " " + join + " where 1=1 " + strWhere;
            rowCount = GetOnlyValue<int>("select count(*)" + from);
            string sql = "select * from (select " + fields + ",row_number() over (order by " + orderBy + ") as rowNumber" + from + ") t where rowNumber between @start and @end order by rowNumber";
            // Pages start at 1: pageSize 20 and pageIndex 3 give rows 41 to 60, and pageIndex 0
            // gives no rows.
            return SqlServerHelper.GetDataSet(sql, new SqlParameter("@start", (pageIndex - 1) * pageSize + 1), new SqlParameter("@end", pageIndex * pageSize)).Tables[0];
        }
    }
}
