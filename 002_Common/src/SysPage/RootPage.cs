/*
 * Acts as a base page. It keeps view state on the server and sends only a numeric file name to the
 * browser, checks the login session in OnPreLoad, and then runs the LoadPage override from
 * Page_Load. If the request carries an "action" value, ActionResponse next runs the ActionControl
 * override and writes its string as the whole response. The page also trims trailing decimal zeros
 * and keeps an online-user Hashtable in application state.
 */
using System;
using System.IO;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Common.SysConfig;
using Common.SysEmail;
using Common.SysSession;

namespace Common.SysPage
{
    public class RootPage : Page
    {

        protected override object LoadPageStateFromPersistenceMedium( )
        {
            // .NET returns Pair(control state, view state), Mono Pair(view state, control state);
            // the control state slot stays null, since only the file number is handed to the base.
            Pair pagePair = ( Pair )base.LoadPageStateFromPersistenceMedium( );
            string viewStateFile = ( string )( pagePair.Second ?? pagePair.First );
            // Only an all-digit name, the form the save method produces, is accepted, so a posted
            // value cannot bring path separators or ".." into MapPath. Anything else gets a 400.
            if ( string.IsNullOrEmpty( viewStateFile ) || !viewStateFile.All( char.IsDigit ) )
            {
                throw new HttpException( 400, "Invalid view state." );
            }
            // The cache is tried first. When the entry is gone, for example after an application
            // restart, the file under App_Data is read, and a missing file throws.
            string state = ( string )Cache[viewStateFile];
            if ( state == null )
            {
                string statePath = Server.MapPath( @"~/App_Data/ViewState/" + viewStateFile );
                state = File.ReadAllText( statePath );
            }
            return new ObjectStateFormatter( ).Deserialize( state );
        }

        protected override void SavePageStateToPersistenceMedium( object state )
        {
            string viewState = new ObjectStateFormatter( ).Serialize( state );
            // The name is the tick count plus this page's hash code added as numbers; for example,
            // 1000 ticks and hash 25 give "1025".
            string viewStateFile = (DateTime.Now.Ticks + this.GetHashCode() ).ToString();
            string statePath = Server.MapPath( @"~/App_Data/ViewState/" + viewStateFile );
            File.WriteAllText( statePath, viewState );
            Cache.Insert( viewStateFile, viewState );
            base.SavePageStateToPersistenceMedium( viewStateFile );
        }

        protected override void OnPreLoad( EventArgs e )
        {
            base.OnPreLoad( e );
            // Because this runs before Load, a request without a session is ended before any
            // Page_Load code runs.
            ValidateSession( );
        }

        /// <summary>
        /// 验证登陆有效性
        /// </summary>
        public virtual void ValidateSession()
        {
            string urlStr = Request.FilePath;
            // Paths ending in "Login.aspx" are exempt. Any other page, when SessionHelper.IsExit()
            // returns false, gets a script that alerts and sends the top frame to the login page,
            // and Response.End stops the request.
            if ( !urlStr.EndsWith( "Login.aspx" ) && !SessionHelper.IsExit( ) )
            {
                Response.Write( "<script>alert('登陆超时或您没有登陆！');top.location.href='../../Login.aspx';</script>" );
                Response.End( );
            }
        }

        #region  控制权验证

        public void Page_Load(object sender, EventArgs e)
        {

            HttpContext.Current.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            try
            {
                LoadPage();
            }
            catch (Exception ex)
            {
                // A LoadPage failure is emailed and swallowed, so the page still renders and
                // ActionResponse still runs.
                EmailHelper.SendMail(ex);
            }
            ActionResponse( ActionControl );
        }

        /// <summary>
        /// 初始加载页面时调用
        /// </summary>
        public virtual void LoadPage()
        {
        }

        #endregion


        public string PrintSplitString = "$==$";


        #region ajax访问的方法
        private delegate void ActionSwitch( string action, ref string result );

        /// <summary>
        /// 如果有内部ajax访问，执行
        /// </summary>
        /// <param name="actionSwitch"></param>
        private static void ActionResponse( ActionSwitch actionSwitch )
        {
            // Request["action"] looks in the query string, form, cookies and server variables.
            // When it is present, only the override's result string is written, and Response.End
            // keeps the page's normal HTML from being sent.
            if ( HttpContext.Current.Request[ "action" ] != null )
            {
                string result = string.Empty;
                try
                {
                    actionSwitch.Invoke( HttpContext.Current.Request[ "action" ], ref result );
                }
                catch ( Exception ex )
                {
                    EmailHelper.SendMail( ex );
                    result = "操作失败！";
                }
                HttpContext.Current.Response.Write( result );
                HttpContext.Current.Response.End( );
            }
        }
        /// <summary>
        /// 用于ajax直接访问的方法
        /// </summary>
        /// <param name="action"></param>
        /// <param name="result"></param>
        public virtual void ActionControl( string action, ref string result )
        {
        }
        #endregion

        #region 获取对象,将2.000变成2，将2.0500变成2.05

        public static string GetNum( object num )
        {
            if ( num == null || num == DBNull.Value )
            {
                return "";
            }
            string numStr = num.ToString( );
            if (numStr.IndexOf('.') == -1)
            {
                return numStr;
            }
            string[] nums = numStr.Split('.');
            // "2.000" returns "2" here. "2.0500" goes through GetNumHelper("0500") to "05" and
            // gives "2.05", and "2.0000" trims to "0" and returns "2". Text without a '.', such as
            // a comma-separated decimal, comes back unchanged.
            if (nums[1] == "000" || nums[1] == "00" || nums[1] == "0")
            {
                return nums[0];
            }
            string decimals = GetNumHelper(nums[1]);
            if (decimals == "0")
            {
                return nums[0];
            }
            return nums[0] + "." + decimals;
        }

        /// <summary>
        /// 将小数点后末尾的0去掉
        /// 如将2.4500变成2.45
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string GetNumHelper(string s)
        {
            // Strips one trailing zero per call and stops at a single character, so "0000" ends as
            // "0". An empty s, as from "2.", makes Substring(-1) throw.
            if (s.Substring(s.Length - 1) == "0" && s.Length - 1 > 0)
            {
                return GetNumHelper(s.Substring(0, s.Length - 1));
            }
            return s;
        }

        #endregion

        #region 用于判断用户是否在线，统计在线人数的方法

        private string UserCountApplication = "UserCountApplication";

        /// <summary>
        /// 获取Application对象
        /// </summary>
        /// <returns></returns>
        protected Hashtable GetApplication( )
        {
            Hashtable ht = new Hashtable( );
            object htobj = Application[ UserCountApplication ];
            if ( htobj != null )
            {
                // The stored table itself is returned, so changes to it are seen by every request
                // even without SetApplication. Only when nothing is stored does this return a new
                // table that is not yet in application state.
                ht = ( Hashtable )htobj;
            }
            return ht;
        }

        /// <summary>
        /// 设置Application对象
        /// </summary>
        /// <param name="ht"></param>
        protected void SetApplication( Hashtable ht )
        {
            Application[ UserCountApplication ] = ht;
        }
        #endregion

    }
}
