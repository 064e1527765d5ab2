/*
 * Holds six values for a session user (uid, account, pwd, name, attribute and login random) as
 * untyped objects behind plain get/set properties. Readers must cast each value back to the type
 * that was stored.
 */
using System;

namespace Common.SysSession
{
    public class SessionUser
    {
        private object uid;
        private object account;
        private object pwd;
        private object name;
        private object attribute;
        private object loginRandom;

        public object Uid { get { return uid; } set { uid = value; } }
        public object Account { get { return account; } set { account = value; } }
        public object Pwd { get { return pwd; } set { pwd = value; } }
        public object Name { get { return name; } set { name = value; } }
        public object Attribute { get { return attribute; } set { attribute = value; } }
        public object LoginRandom { get { return loginRandom; } set { loginRandom = value; } }


    }
}
