/*
 * Reads and writes recipe categories in tb_RecipeType and their template lines in
 * tb_RecipeTemplate, which point at a category through rParentID. Most methods build SQL text with
 * string.Format after passing each value through SqlValue, while Save builds parameterized
 * statements instead. Submit runs Validate first to keep category names unique, then adds or edits
 * the row and reports the outcome through ShowMsgHelper alerts rather than a return value. Save
 * replaces a category's description and all of its template lines with one batch of statements
 * handed to SqlServerHelper.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using Common.SysDataBase;
using Common.SysPage;
using System.Text;
namespace DAL
{
    /// <summary>
    /// 2013-03-06 联锁用药维护
    /// 添加新开方模板
    /// </summary>
    public class RecipeTemplateDAL
    {
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlValue(object value)
        {
            // A null value becomes an empty string, so the query compares against '' instead of
            // failing; each single quote is doubled, so O'Neil is written into the SQL as O''Neil.
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }
        /// <summary>
        /// 根据ID获取哈希表
        /// </summary>
        public Hashtable GetHashtableById(string key)
        {
            // Loads the tb_RecipeType row whose rID matches key; the table and key column are
            // fixed here.
            return SqlServerHelperExpand.GetHashtableById("tb_RecipeType", "rID", key);
        }
        /// <summary>
        /// 查询处方分类
        /// </summary>
        /// <param name="parentID"></param>
        /// <returns></returns>
        public DataTable Query(string parentID)
        {
            // The inner join leaves out template rows whose rParentID has no matching
            // tb_RecipeType row, and each result row carries the parent's rDescription.
            string sql = " select tb_RecipeTemplate.*,tb_RecipeType.rDescription from tb_RecipeTemplate inner join tb_RecipeType on tb_RecipeType.rID=tb_RecipeTemplate.rParentID where tb_RecipeTemplate.rParentID='{0}' order by tb_RecipeTemplate.rID ";
            sql = string.Format(sql, SqlValue(parentID));
            return SqlServerHelper.GetDataSet(sql).Tables[0];
        }
        /// <summary>
        /// 查询处方分类并带出对应库存表中的记录
        /// </summary>
        /// <param name="parentID"></param>
        /// <returns></returns>
        public DataTable QueryForRecipe(string parentID)
        {
            // Template lines are matched to tb_Drug by both name and spec, then to inventory by
            // drug code; lines without a matching drug or inventory row are dropped. The iID
            // subquery keeps a single inventory row per drug code, whichever row top 1 returns, so
            // a drug stocked in several rows still appears once.
            string sql = " select '药品' as flag,tb_RecipeTemplate.*,i.* from tb_RecipeTemplate\r\ninner join tb_Drug\r\non tb_Drug.dName=tb_RecipeTemplate.rName\r\nand tb_Drug.dSpec=tb_RecipeTemplate.rSpec\r\ninner join tb_Inventory i\r\non i.iCode=tb_Drug.dCode\r\nwhere \r\nrParentID='{0}' and\r\n i.iID=(select top 1 iID from tb_Inventory where tb_Inventory.iCode=i.iCode ) \r\n order by rID";
            sql = string.Format(sql, SqlValue(parentID));
            return SqlServerHelper.GetDataSet(sql).Tables[0];
        }
        /// <summary>
        /// 获取处方种类
        /// <param name="level">0,2,3</param>
        /// </summary>
        public DataTable QueryCategory(string level)
        {
            string sql = " select * from tb_RecipeType ";
            // A null or empty level adds no filter, so every category is returned, ordered by
            // rOrderID.
            if (!string.IsNullOrEmpty(level))
            {
                sql += string.Format(" where rLevel='{0}' ", SqlValue(level));
            }
            sql += " order by rOrderID ";
             return SqlServerHelper.GetDataSet(sql).Tables[0];
        }
        /// <summary>
        /// 删除模板种类明细，目前只删除处方分类，处方模板关联对应会自动删除，不存在则不关联
        /// </summary>
        public int Delete(string id)
        {
            // Deletes by rID without checking for child categories; DeleteCategory is the variant
            // that checks first.
            string sql = " delete from tb_RecipeType where rID='{0}' ";
            sql = string.Format(sql, SqlValue(id));
            return SqlServerHelper.ExecuteNonQuery(sql);
        }
        /// <summary>
        ///添加或者修改
        /// </summary>
        public void Submit(Hashtable ht, string key, string formName)
        {
            // Validate returning true means the name is already taken, so nothing is written.
            if (Validate(ht, key))
            {
                ShowMsgHelper.Alert_Error("操作失败：您输入的名称[" + ht["rName"] + "]已经存在!");
            }
            else
            {
                if (SqlServerHelperExpand.Submit_AddOrEdit("tb_RecipeType", "rID", key, ht))
                {
                    ShowMsgHelper.Alert_Success("操作成功！", formName);
                }
                else
                {
                    ShowMsgHelper.Alert_Error("操作失败！");
                }
            }
        }
        /// <summary>
        /// 目前规定处方分类名称不能重复
        /// </summary>
        private bool Validate(Hashtable ht, string key)
        {
            // Counts categories that already use the submitted name.
            string sql = " select count(*) from tb_RecipeType where rName='{0}'";
            sql = string.Format(sql, SqlValue(ht["rName"]));
            // When editing, the record's own rID is excluded, so saving rID 5 without renaming it
            // counts 0 instead of 1; when adding, key is empty and any row with that name counts.
            if (!string.IsNullOrEmpty(key))
            {
                sql += string.Format(" and rID<>'{0}'", SqlValue(key));
            }
            return SqlServerHelperExpand.GetOnlyValue<int>(sql) > 0;
        }
        /// <summary>
        /// 删除处方分类
        /// 2013-9-17
        /// </summary>
        /// <param name="id"></param>
        /// <returns>100：被引用无法删除；200：删除成功；0：未删除</returns>
        public int DeleteCategory(string id)
        {
            int result = 0;
            // Only child categories are counted here; template lines in tb_RecipeTemplate do not
            // block the delete.
            string sql = " select count(*) from tb_RecipeType where rParentID='{0}' ";
            sql = string.Format(sql,SqlValue(id));
            int count = SqlServerHelperExpand.GetOnlyValue<int>(sql);
            if (count > 0)
            {
                result = 100;//被引用无法删除
            }else{
                string sql1 = " delete from tb_RecipeType where rID='{0}' ";
                sql1 = string.Format(sql1, SqlValue(id));
                result=SqlServerHelper.ExecuteNonQuery(sql1);
                // The row count becomes 200 when something was deleted; an id that matches no row
                // leaves 0, so the caller sees 100, 200 or 0.
                if (result>0)
                {
                    result = 200;
                }
            }
            return result;
        }
        /// <summary>
        /// 内容存成模板
        /// </summary>
        public int Save(string key,string details,string description)
        { 
            // Statements are added in order: update the description, delete the old lines, then
            // insert one line per row of details.
            Dictionary<StringBuilder,SqlParameter[]> dic = new Dictionary<StringBuilder,SqlParameter[]>();
            //修改描述
            dic.Add(new StringBuilder(" update tb_RecipeType set rDescription=@rDescription where rID=@rID "),
                new SqlParameter[]{new SqlParameter("@rDescription",description),new SqlParameter("@rID",key)});
                //删除细节
                dic.Add(SqlServerHelperExpand.DeleteSql("tb_RecipeTemplate","rParentID"),
                    new SqlParameter[] { new SqlParameter("@rParentID", key) });
            // With empty details only the update and the delete are added, so the category ends up
            // with no template lines.
            if (!string.IsNullOrEmpty(details))
            {
                // details is split into rows on DataSplitChar[1] and each row into cells on
                // DataSplitChar[0]; every row must hold at least seven cells, or the index below
                // throws.
                string[] rows = details.Split(CommonHelper.DataSplitChar[1]);
                foreach (string r in rows)
                {
                    string[] cells = r.Split(CommonHelper.DataSplitChar[0]);
                    Hashtable ht = new Hashtable();
                    ht.Add("rParentID",key);
                    ht.Add("rName",cells[0]);
                    ht.Add("rSpec",cells[1]);
                    ht.Add("rUnit", cells[2]);
                    ht.Add("rTotal", cells[3]);
                    ht.Add("rReal", cells[4]);
                    ht.Add("rUsage", cells[5]);
                    ht.Add("rIsInjection", cells[6]);
                    // Each insert gets its parameters from the same hashtable, so column names and
                    // parameter names line up.
                    dic.Add(SqlServerHelperExpand.InsertSql("tb_RecipeTemplate",ht),SqlServerHelperExpand.GetParameter(ht));
                }
            }
           return SqlServerHelper.ExecuteNonQuery(dic);
        }
        /// <summary>
        /// 删除处方模板
        /// </summary>
        /// <param name="id">分类ID</param>
        /// <returns></returns>
        public object DeleteTemplate(string id)
        {
             // Removes every template line under the given category id but leaves the category row
             // itself.
             string sql = " delete from tb_RecipeTemplate where rParentID='{0}' ";
            sql = string.Format(sql, SqlValue(id));
            return SqlServerHelper.ExecuteNonQuery(sql);
        }
    }
}
