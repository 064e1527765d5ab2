/*
 * Reads one record out of a DataTable as a Hashtable of column names to cell values, for callers
 * that work field by field.
 */
using System.Collections;
using System.Data;

namespace Common.SysData
{
    public class DataTableHelper
    {
        /// <summary>
        /// 第一行转成Hashtable（列名为键），没有行时为空
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static Hashtable DataTableToHashtable(DataTable dt)
        {
            Hashtable ht = new Hashtable();
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    // Database nulls stay as DBNull.Value, and any rows after the first are
                    // ignored.
                    ht[dc.ColumnName] = dt.Rows[0][dc];
                }
            }
            return ht;
        }
    }
}
