/*
 * Reads and writes cookies for the current ASP.NET request through HttpContext.Current, so every
 * method needs a live request. Each write overload starts from the cookie the browser sent under
 * that name, or a new one if there is none. It then sets either the whole value or one subkey,
 * optionally sets an expiry in minutes, and appends the cookie to the response. Values pass
 * through UrlEncode on the way out and UrlDecode on the way back in, and reads return an empty
 * string when nothing is found.
 */
using System;
using System.Web;

namespace Common.SysCokie
{
    public class CookieHelper
    {

        #region 写入Cookie值

        /// <summary>
        /// 写Cookie值
        /// </summary>
        public static void WriteCookie(string strName, string strValue)
        {

            //Cookie对象
            HttpCookie objCookie = HttpContext.Current.Request.Cookies[strName];

            // Reusing the incoming cookie keeps any other subkeys it already carries. A cookie
            // read from a request has no expiry, so this overload sends it back as a
            // browser-session cookie.
            if (objCookie == null)
            {
                objCookie = new HttpCookie(strName);
            }
            objCookie.Value = UrlEncode(strValue);
            HttpContext.Current.Response.AppendCookie(objCookie);
        }

        /// <summary>
        /// 写Cookie键值
        /// </summary>
        public static void WriteCookie(string strName, string key, string strValue)
        {
            //Cookie对象
            HttpCookie objCookie = HttpContext.Current.Request.Cookies[strName];
            if (objCookie == null)
            {
                objCookie = new HttpCookie(strName);
            }

            // Subkeys are serialized as key=value pairs joined by '&'. Encoding the value keeps an
            // '&' or '=' inside it from splitting into extra subkeys.
            objCookie[key] = UrlEncode(strValue);
            HttpContext.Current.Response.AppendCookie(objCookie);
        }

        // 写Cookie键值，并设置过期时间（分钟）
        public static void WriteCookie(string strName, string key, string strValue, int expires)
        {
            HttpCookie objCookie = HttpContext.Current.Request.Cookies[strName];
            if (objCookie == null)
            {
                objCookie = new HttpCookie(strName);  // cookie对象
            }
            objCookie[key] = UrlEncode(strValue);
            // The expiry is local time plus the given minutes: 30 gives half an hour from now.
            // Zero or a negative number gives a time already past, which makes the browser drop
            // the cookie.
            objCookie.Expires = DateTime.Now.AddMinutes(expires);
            HttpContext.Current.Response.AppendCookie(objCookie);
        }


        public static void WriteCookie(string strName, string strValue, int expires)
        {
            HttpCookie objCookie = HttpContext.Current.Request.Cookies[strName];
            if (objCookie == null)
                objCookie = new HttpCookie(strName);
            objCookie.Value = UrlEncode(strValue);
            objCookie.Expires = DateTime.Now.AddMinutes(expires);
            HttpContext.Current.Response.AppendCookie(objCookie);
        }

        #endregion

        #region 读Cookie值

        /// <summary>
        /// 读Cookie值
        /// </summary>
        /// <param name="strName"></param>
        /// <returns></returns>
        public static string GetCookie(string strName)
        {
            if (HttpContext.Current.Request.Cookies != null && HttpContext.Current.Request.Cookies[strName] != null)
                return UrlDecode(HttpContext.Current.Request.Cookies[strName].Value.ToString());

            // A missing cookie and a cookie whose decoded value is empty both come back as "".
            return "";

        }

        public static string GetCookie(string strName, string key)
        {
            if (HttpContext.Current.Request.Cookies != null && HttpContext.Current.Request.Cookies[strName] != null
               && HttpContext.Current.Request.Cookies[strName][key] != null)
                return UrlDecode(HttpContext.Current.Request.Cookies[strName][key].ToString());
            return "";
        }

        #endregion

        #region 编码

        public static string UrlEncode(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            // Single quotes are dropped rather than encoded, so "it's" is stored and later read
            // back as "its".
            str = str.Replace("'", "");
            return HttpContext.Current.Server.UrlEncode(str);
        }

        #endregion

        #region 解码

        public static string UrlDecode(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            return HttpContext.Current.Server.UrlDecode(str);
        }

        #endregion
    }
}
