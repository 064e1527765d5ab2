/*
 * Hashes a string with MD5 through FormsAuthentication and returns the uppercase hex digest,
 * either all 32 characters or a 16-character slice.
 */
using System.Web.Security;

namespace Common.SysEncrypt
{
    public class Md5Helper
    {
        /// <summary>
        /// MD5加密工具
        /// </summary>
        /// <param name="str">要加密的字符串</param>
        /// <param name="code">可为16、32，分别返回16位或32位结果；其他值返回空字符串。</param>
        /// <returns></returns>
        public static string MD5(string str, int code)
        {
            string md5Str = string.Empty;
            if (code == 16)
            {
                // The 16-character result is characters 8 through 23 of the 32-character digest,
                // the middle half.
                md5Str = FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").Substring(8, 16);
            }
            if (code == 32)
            {
                md5Str = FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5");
            }
            return md5Str;
        }
    }
}
