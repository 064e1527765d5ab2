/*
 * Stores and reads the logged-in user in the ASP.NET session under one fixed key; the calls need a
 * current HttpContext with session state.
 */
using System.Web;

namespace Common.SysSession
{
    public class SessionHelper
    {
        private const string SessionUserKey = "SessionUser";

        /// <summary>
        /// 是否存在登陆用户
        /// </summary>
        /// <returns></returns>
        public static bool IsExit()
        {
            return GetSessionUser() != null;
        }

        /// <summary>
        /// 获取登陆用户
        /// </summary>
        /// <returns></returns>
        public static SessionUser GetSessionUser()
        {
            // The as cast gives null both for an empty slot and for a value of another type, so
            // IsExit counts either as no user.
            return HttpContext.Current.Session[SessionUserKey] as SessionUser;
        }

        /// <summary>
        /// 保存登陆用户
        /// </summary>
        /// <param name="user"></param>
        public static void AddSessionUser(SessionUser user)
        {
            HttpContext.Current.Session[SessionUserKey] = user;
        }
    }
}
