/*
 * Converts an amount typed in packages into a whole count of smallest units, using the drug's
 * dSubsection in tb_Drug as the multiplier.
 */
using System;
using System.Data.SqlClient;
using Common.SysDataBase;

namespace DAL
{
    /// <summary>
    /// 药品
    /// </summary>
    public class DrugDAL
    {
        /// <summary>
        /// 按包装输入的数量换算成最小单位数量（乘以拆分数dSubsection）
        /// </summary>
        /// <param name="code">药品编号</param>
        /// <param name="amount">包装数量</param>
        /// <returns></returns>
        public int CalculateAmountToInt(string code, string amount)
        {
            object subsection = SqlServerHelper.ExecuteScalar("select dSubsection from tb_Drug where dCode=@code", System.Data.CommandType.Text, new SqlParameter("@code", code));
            // Convert.ToInt32 rounds halves to even, so 0.25 packages with dSubsection 10 gives 2.
            return Convert.ToInt32(Convert.ToDecimal(amount) * Convert.ToDecimal(subsection));
        }
    }
}
