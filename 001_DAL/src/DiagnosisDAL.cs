/*
 * Reads and writes the tb_Diagnosis table: a paged listing, lookup by id, delete, a save that
 * checks for duplicates first, and a search list ordered by dUseFrequency. Values reach the SQL
 * text through SqlText. Submit calls Validate before writing and reports the outcome through
 * ShowMsgHelper alerts rather than a return value.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using Common.SysDataBase;
using Common.SysPage;

namespace DAL
{
    /// <summary>
    /// 临时诊断管理
    /// </summary>
    public class DiagnosisDAL
    {        
        /// <summary>
        /// 转义单引号
        /// </summary>
        private static string SqlText(object value)
        {
            // Doubles each single quote so the value fits inside a quoted SQL literal, e.g. a'b
            // becomes a''b; null stays null, and string.Format writes it as an empty string.
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// 临时诊断查询
        /// </summary>
        /// <param name="diagnosis"></param>
        /// <param name="rowCount"></param>
        /// <returns></returns>
        public DataTable Query(string diagnosis, int pageSize, int pageIndex, out int rowCount)
        {
            string strWhere = string.Empty;
            strWhere += CommonHelper.GetLikeString("dDiagnosis", diagnosis);
            // Adds an alternative match on dSimpleCode; a null or empty diagnosis yields like '%%'
            // in this clause.
            strWhere += string.Format(" or dSimpleCode like '%{0}%'", SqlText(diagnosis));
            return SqlServerHelperExpand.QueryForAsc("*", "tb_Diagnosis", "", strWhere, "dID", pageSize, pageIndex, out rowCount);
        }

        /// <summary>
        /// 删除信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int Delete(string id)
        {
            string deleteSql = @" delete from tb_Diagnosis where dID='{0}' ";
            deleteSql = string.Format(deleteSql, SqlText(id));
            return SqlServerHelper.ExecuteNonQuery(deleteSql);
        }

        /// <summary>
        /// 根据id  获取Hashtable
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Hashtable GetHashtableById(string key)
        {
            return SqlServerHelperExpand.GetHashtableById("tb_Diagnosis", "dID", key);
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="ht"></param>
        /// <param name="key"></param>
        public void Submit(Hashtable ht, string key)
        {
            // A duplicate name stops the save; otherwise Submit_AddOrEdit inserts or updates by
            // key, and the success alert names Diagnosis_Form.
            if (Validate(ht, key))//已存在
            {
                ShowMsgHelper.Alert_Error("操作失败：您输入的临时诊断[" + ht["dDiagnosis"] + "]已存在!");
            }
            else
            {
                if (SqlServerHelperExpand.Submit_AddOrEdit("tb_Diagnosis", "dID", key, ht))
                {
                    ShowMsgHelper.Alert_Success("操作成功！", "Diagnosis_Form");
                }
                else
                {
                    ShowMsgHelper.Alert_Error("操作失败！");
                }
            }
        }

        /// <summary>
        /// 检查信息是否存在
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public bool Validate(Hashtable ht, string key)
        {
            string querySql = " select count(*) from tb_Diagnosis where dDiagnosis='{0}'";
            querySql = string.Format(querySql, SqlText(ht["dDiagnosis"]));
            // When editing, the row being edited is excluded, so saving a record under its own
            // unchanged name is not counted as a duplicate.
            if (!string.IsNullOrEmpty(key))//编辑时使用
            {
                querySql += string.Format(" and dID<>'{0}'", SqlText(key));
            }
            return SqlServerHelperExpand.GetOnlyValue<int>(querySql) > 0;
        }

        /// <summary>
        /// 搜索临时诊断
        /// </summary>
        /// <param name="userInput"></param>
        /// <returns></returns>
        public DataTable QueryDiagnosis(string userInput)
        {
            // The same input is matched against both the name and the simple code, and the most
            // frequently used diagnoses come first.
            string querySql = " select dDiagnosis from tb_Diagnosis where dDiagnosis  like '%{0}%' or dSimpleCode like '%{0}%' order by dUseFrequency desc";
            querySql = string.Format(querySql, SqlText(userInput));
            return SqlServerHelper.GetDataSet(querySql).Tables[0];
        }

        public string getSpellCode(string str)
        {
            // Passes the text as a parameter to the database function dbo.f_getSpellCode and
            // returns its result.
            return SqlServerHelper.ExecuteFunction("dbo.f_getSpellCode", new SqlParameter("@str", str));
        }
    }
}
