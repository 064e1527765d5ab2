/*
 * Shows tips and runs scripts in the browser by registering calls to a top-frame showTipsMsg
 * function. The calls go either on the current Page's startup scripts or, for UpdatePanel
 * postbacks, through ScriptManager on a given control. Messages are escaped with
 * JavaScriptStringEncode; success tips pass 0 and 2500, errors pass 1 and 5000. The Page-based
 * methods take the page from HttpContext.Current.Handler, so they work only while a Page is
 * handling the request.
 */
using System.Web;
using System.Web.UI;

namespace Common.SysPage
{
    public class ShowMsgHelper
    {

        public static void Alert_Success(Control updatePanel, string message)
        {
            string jsstr = string.Format("top.showTipsMsg('{0}',0,2500,1);", HttpUtility.JavaScriptStringEncode(message));
            ScriptManager.RegisterClientScriptBlock(updatePanel, typeof(UpdatePanel), "msgbox", jsstr, true);
        }

        /// <summary>
        /// 操作成功提示
        /// </summary>
        /// <param name="message">消息内容</param>
        public static void Alert_Success(string message)
        {
            ExecuteScript(string.Format("top.showTipsMsg('{0}',0,2500,1);", HttpUtility.JavaScriptStringEncode(message)));
        }

        public static void Alert_Success(string message, string formName)
        {
            // formName is inserted without encoding, so it must not contain a quote or backslash.
            ExecuteScript(string.Format("top.showTipsMsg('{0}',0,2500,1);top.OpenClose('{1}');", HttpUtility.JavaScriptStringEncode(message), formName));
        }

        public static void Alert_SuccessForCheckRecord(string message, string formName)
        {
            ExecuteScript(string.Format("top.showTipsMsg('{0}',0,2500,1);top.art.dialog.reload('{1}', '/MBusiness/SysCheckRecord/CheckRecordForm.aspx');", HttpUtility.JavaScriptStringEncode(message), formName));
        }

        /// <summary>
        /// 错误提示
        /// </summary>
        /// <param name="message">消息内容</param>
        public static void Alert_Error(string message)
        {
            ExecuteScript(string.Format("top.showTipsMsg('{0}',1,5000);", HttpUtility.JavaScriptStringEncode(message)));

        }

        public static void Alert_Error(Control control, string message)
        {
            string jsstr = string.Format("top.showTipsMsg('{0}',1,5000);;", HttpUtility.JavaScriptStringEncode(message));
            ScriptManager.RegisterClientScriptBlock(control, typeof(UpdatePanel), "msgbox", jsstr, true);
        }

        /// <summary>
        /// 输出Js脚本
        /// </summary>
        /// <param name="strobj"></param>
        public static void ShowScript(string strobj)
        {
            Page page = HttpContext.Current.Handler as Page;
            // The script tags are written here by hand under the key "myscript", so strobj must be
            // bare script.
            page.ClientScript.RegisterStartupScript(page.ClientScript.GetType(), "myscript", "<script>" + strobj + "</script>");
        }

        /// <summary>
        /// 输出脚本
        /// </summary>
        /// <param name="scriptBody"></param>
        public static void ExecuteScript(string scriptBody)
        {
            string scriptKey = "Somekey";
            Page Page = HttpContext.Current.Handler as Page;
            // Every call uses type string and key "Somekey", and ClientScriptManager ignores a
            // second registration with the same type and key. Only the first message registered
            // this way in a request is shown.
            Page.ClientScript.RegisterStartupScript(typeof(string), scriptKey, scriptBody, true);
        }

        public static void RegisterScript(Control control, string script)
        {
            // Uses the same type and key as the Alert overloads that take a control.
            ScriptManager.RegisterClientScriptBlock(control, typeof(UpdatePanel), "msgbox", script, true);
        }

    }
}
