/*
 * Reads and writes patient records in tb_Patient: a paged listing, lookup by id, delete, a save
 * that rejects duplicates, and small lookups used when picking a patient. A patient counts as a
 * duplicate when another row has the same pName and pAddress. Submit signals its outcome through
 * numeric codes instead of alerts. The quick lookup rewrites each row's birth date into an age
 * label from AgeHelper.getAge.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Common.SysDataBase;
using Common.SysPage;

namespace DAL
{
    /// <summary>
    /// 病人档案DAL
    /// </summary>
    public class PatientDAL
    {
        /// <summary>
        /// 转义单引号
        /// </summary>
        private static string SqlText(object value)
        {
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// 根据id  获取Hashtable
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Hashtable GetHashtableById(string key)
        {
            return SqlServerHelperExpand.GetHashtableById("tb_Patient", "pID", key);
        }

        /// <summary>
        /// 病人档案查询
        /// </summary>
        /// <param name="userInput"></param>
        /// <param name="rowCount"></param>
        /// <returns></returns>
        public DataTable Query(string userInput, int pageSize, int pageIndex, out int rowCount)
        {
            string strWhere = string.Empty;
            if (!string.IsNullOrEmpty(userInput))
            {
                // Parenthesised so the four alternatives form one condition matching name, simple
                // code, address or phone.
                strWhere += string.Format(" and (pName like '%{0}%' or pSimple like '%{0}%'or pAddress like '%{0}%'or pTelephone like '%{0}%' )", SqlText(userInput));
            }

            // Pages with Lastupdatetime as the ordering column.
            return SqlServerHelperExpand.QueryForAsc("*", "tb_Patient", "", strWhere, "Lastupdatetime", pageSize, pageIndex, out rowCount);
        }

        /// <summary>
        /// 保存病人档案（新增，更新）
        /// 100 表示已存在
        /// </summary>
        /// <param name="ht"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public int Submit(Hashtable ht, string key)
        {
            // Returns 100 for a duplicate name and address, 200 when Submit_AddOrEdit succeeds and
            // 0 when it fails.
            if (Validate(ht, key))//已存在
                return 100;
            else
                return SqlServerHelperExpand.Submit_AddOrEdit("tb_Patient", "pID", key, ht) ? 200 : 0;
        }

        /// <summary>
        /// 删除信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int Delete(string id)
        {
            string deleteSql = @" delete from tb_Patient where  pID='{0}' ";
            deleteSql = string.Format(deleteSql, SqlText(id));
            return SqlServerHelper.ExecuteNonQuery(deleteSql);
        }

        /// <summary>
        /// 检查信息是否存在
        /// </summary>
        /// <param name="ht"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool Validate(Hashtable ht, string key)
        {
            string querySql = " select count(*) from tb_Patient where pName='{0}' and pAddress='{1}' ";
            querySql = string.Format(querySql, SqlText(ht["pName"]), SqlText(ht["pAddress"]));
            // During an edit the record's own row is excluded, so saving it again unchanged is not
            // reported as a duplicate.
            if (!string.IsNullOrEmpty(key))//编辑时使用
            {
                querySql += string.Format(" and pID<>'{0}'", SqlText(key));
            }
            return SqlServerHelperExpand.GetOnlyValue<int>(querySql) > 0;
        }

        /// <summary>
        /// 查询病人
        /// </summary>
        /// <param name="inputStr"></param>
        /// <returns></returns>
        public DataTable Query(string inputStr)
        {
            // Returns at most ten rows. The age column first carries the birth date as text in
            // style 120 (yyyy-mm-dd), so the loop below can overwrite it with a label. pSex 1 maps
            // to 女 and any other value to 男.
            string querySql = " select top 10 pName,pTelephone,pAddress,pAllergy,(case when pSex=1 then '女' else '男'end )as Sex,convert(varchar(10),pBirth,120)  as age from tb_Patient where 1=1 ";
            if (!string.IsNullOrEmpty(inputStr))
            {
                querySql += string.Format("  and (tb_Patient.pName like  '%{0}%' or pAddress like  '%{0}%' or pSimple like  '%{0}%' or pTelephone like  '%{0}%')", SqlText(inputStr));
            }
            DataTable dt= SqlServerHelper.GetDataSet(querySql).Tables[0];
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // A null birth date becomes an empty string, which getAge turns into an empty
                    // age; otherwise, for example, a birth forty days ago becomes "1-月".
                    string birthday = dr["age"] == DBNull.Value ? "" : Convert.ToDateTime(dr["age"]).ToString("yyyy-MM-dd");
                    dr["age"] = AgeHelper.getAge(birthday);
                }
            }
            return dt;
        }

        public DataTable QueryForPatient(string id)
        {
            string querySql = @"  select * from tb_Patient where pID='{0}'";
            querySql = string.Format(querySql, SqlText(id));
            return SqlServerHelper.GetDataSet(querySql).Tables[0];
        }

        public DataTable QueryForCallPatient(string value)
        {
            string querySql = " select *,dbo.f_calculateAge(pBirth) as age from tb_Patient where pName='{0}' and pAddress='{1}' ";
            // The value must hold the name and the address separated by DataSplitChar[0]; with no
            // separator, arr[1] throws. The age here comes from dbo.f_calculateAge instead of
            // AgeHelper.
            string[] arr=value.Split(CommonHelper.DataSplitChar[0]);
            querySql = string.Format(querySql, SqlText(arr[0]), SqlText(arr[1]));
            return SqlServerHelper.GetDataSet(querySql).Tables[0];
        }

        public int QueryForValidate(string name)
        {
            // Counts patients by name alone, unlike Validate, which also compares the address.
            string querySql = " select count(*) from tb_Patient where pName='{0}' ";
            querySql = string.Format(querySql, SqlText(name));
            return SqlServerHelperExpand.GetOnlyValue<int>(querySql);
        }
    }
}
