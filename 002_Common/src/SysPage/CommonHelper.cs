/*
 * Provides page-level helpers: fixed values, reading print templates from disk, building SQL
 * filter fragments and converting database values. Each filter fragment begins with " and ", so it
 * can only follow an existing WHERE condition. A fragment comes back as "" when its value is
 * empty, so optional filters drop out. Values have single quotes doubled before being placed
 * inside quotes, while column names are inserted as given.
 */
using System;
using System.Web;
using System.IO;

namespace Common.SysPage
{
    public class CommonHelper
    {
        /// <summary>
        /// 数据分割符（与图片打印对应的控件保存的格式）
        /// </summary>
        public static char[] DataSplitChar
        {
            get
            {
                // Returns a new array on every read; used with Split, it breaks on any one of the
                // three characters.
                return "Θ☺☻".ToCharArray();
            }
        }

        /// <summary>
        /// 获取Guid
        /// </summary>
        public static string GetGuid
        {
            get
            {
                // Each read gives a new 36-character lowercase GUID with hyphens.
                return Guid.NewGuid().ToString().ToLower();
            }
        }

        /// <summary>
        /// 初始化试用期
        /// </summary>
        public static int TryUseDay
        {
            get
            {
                return 30;
            }
        }

        /// <summary>
        /// 获取模板
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetTemplate(string fileName)
        {
            string strTemplate = string.Empty;
            string mappath = HttpContext.Current.Server.MapPath("~/MPrintTemplate/");
            string path = mappath + fileName;
            // A missing template yields "" instead of an exception.
            if (File.Exists(path))
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    strTemplate = reader.ReadToEnd();
                }
            }
            return strTemplate;
        }

        /// <summary>
        /// 获取查询的字符串
        /// </summary>
        /// <param name="column"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetLikeString(string column, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            else
            {
                // GetLikeString("Name", "O'Neil") gives " and Name like '%O''Neil%' ". Any % and _
                // in the value still act as wildcards.
                return string.Format(" and {0} like '%{1}%' ", column, value.Replace("'", "''"));
            }
        }

        /// <summary>
        /// 获取查询的字符串
        /// </summary>
        /// <param name="column"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetEqualString(string column, object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            else
            {
                if (string.IsNullOrEmpty(value.ToString()))
                {
                    return string.Empty;
                }
                else
                {
                    return string.Format(" and {0}='{1}' ", column, value.ToString().Replace("'", "''"));
                }
            }
        }

        /// <summary>
        /// 获取查询的字符串
        /// </summary>
        /// <param name="column"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public static string GetBetweenTime(string column, string start, string end)
        {
            // datediff(dd, a, b) counts day boundaries from a to b, so times of day are ignored. A
            // start alone keeps rows on or after the start day, an end alone keeps rows on or
            // before the end day, and both together keep the inclusive range.
            if (string.IsNullOrEmpty(start))
            {
                if (string.IsNullOrEmpty(end))
                {
                    return string.Empty;
                }
                else
                {
                    return string.Format(" and datediff(dd,'{0}', {1})<=0 ", end.Replace("'", "''"), column);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(end))
                {
                    return string.Format(" and datediff(dd,'{0}', {1})>=0 ", start.Replace("'", "''"), column);
                }
                else
                {
                    return string.Format(" and datediff(dd,'{0}',{1})>=0 and datediff(dd,'{2}',{1})<=0 ", start.Replace("'", "''"), column, end.Replace("'", "''"));
                }
            }
        }

        /// <summary>
        /// 类型转换
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T ConTo<T>(object obj)
        {
            if (obj == null || obj == DBNull.Value)//obj为null或者是DBNull
            {
                return default(T);
            }
            // Matching on the type's simple name means int?, named "Nullable`1", and any other
            // unlisted type fall to the exception.
            switch (typeof(T).Name)
            {
                case "String":
                    obj = obj.ToString();
                    break;
                case "Int32":
                    // Empty text becomes 0, but non-numeric text such as "abc" throws a
                    // FormatException.
                    obj = obj.ToString() == "" ? 0 : Convert.ToInt32(obj);
                    break;
                case "Decimal":
                    obj = obj.ToString() == "" ? new decimal(0) : Convert.ToDecimal(obj);
                    break;
                case "DateTime":
                    obj = Convert.ToDateTime(obj);
                    break;
                case "Boolean":
                    // Convert.ToBoolean accepts "True" or "False" text in any case and treats
                    // nonzero numbers as true, but the string "1" throws.
                    obj = Convert.ToBoolean(obj);
                    break;
                default:
                    throw new Exception("未实现该类型的转换!");
            }
            // obj now holds a boxed value of exactly T, so the unboxing cast succeeds. Null or
            // DBNull input returned default(T) earlier, for example 0 for int and null for string.
            return (T)obj;
        }



        /// <summary>
        /// 转换成int类型
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int ObjectToInt(object obj, int defaultValue)
        {
            // An empty string is not treated as missing here: Convert.ToInt32("") throws rather
            // than returning defaultValue.
            return obj == null || obj == DBNull.Value ? defaultValue : Convert.ToInt32(obj);
        }


    }
}
