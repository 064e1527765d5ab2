/*
 * Holds one registration record: card number, registering unit, contact phone, contact person,
 * contact address, number of computers in use and a remark. Each value is a read/write property
 * over a private field, with no checks.
 */
namespace DAL
{
    /// <summary>
    /// 口令卡实体
    /// </summary>
    public class RegisterInfoEntity
    {
        /// <summary>
        /// Until set, the string fields are null and _UserCount is 0.
        /// </summary>
        private string _RegisterCode;
        private string _UseUnit;
        private string _LinkTel;
        private string _LinkMan;
        private string _LinkAddress;
        private int _UserCount;
        private string _Remark;

        /// <summary>
        /// 口令卡号
        /// </summary>
        public string RegisterCode
        {
            get { return _RegisterCode; }
            set { _RegisterCode = value; }
        }

        /// <summary>
        /// 注册单位
        /// </summary>
        public string UseUnit
        {
            get { return _UseUnit; }
            set { _UseUnit = value; }
        }

        /// <summary>
        /// 联系电话
        /// </summary>
        public string LinkTel
        {
            get { return _LinkTel; }
            set { _LinkTel = value; }
        }

        /// <summary>
        /// 联系人
        /// </summary>
        public string LinkMan
        {
            get { return _LinkMan; }
            set { _LinkMan = value; }
        }

        /// <summary>
        /// 联系地址
        /// </summary>
        public string LinkAddress
        {
            get { return _LinkAddress; }
            set { _LinkAddress = value; }
        }

        /// <summary>
        /// 所用计算机数
        /// </summary>
        public int UserCount
        {
            // Any int is accepted, including zero or negative counts.
            get { return _UserCount; }
            set { _UserCount = value; }
        }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark
        {
            get { return _Remark; }
            set { _Remark = value; }
        }
    }
}
