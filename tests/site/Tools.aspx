<%@ Page Language="C#" EnableEventValidation="false" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Collections" %>
<%@ Import Namespace="Common.SysPage" %>
<%@ Import Namespace="Common.SysCokie" %>
<script runat="server">
void Page_Load(object sender, EventArgs e) {
    string m = Request["m"], o = null;
    switch (Request["do"]) {
    case "bind":
        var dt = new System.Data.DataTable();
        dt.Columns.Add("N"); dt.Columns.Add("V"); dt.Rows.Add("a", "1");
        object[] list = { new { N = "a", V = 1 } };
        ControlBindHelper.BindHtmlSelect(dt, s1, "N", "V", m);
        ControlBindHelper.BindHtmlSelect(dt.DefaultView, s2, "N", "V", m);
        ControlBindHelper.BindHtmlSelect((IList)list, s3, "N", "V", m);
        ControlBindHelper.BindHtmlSelect<object>(list, s4, "N", "V", m);
        break;
    case "get": o = Dump(ControlBindHelper.GetWebControls(this)) + "|" + Dump(ControlBindHelper.GetWebControls(this, "t1")); break;
    case "set": ControlBindHelper.SetWebControls(this, new Hashtable { { "t1", "x" }, { "tb", "y" }, { "sel", "2" }, { "ta", "z" }, { "hid", "h" }, { "lbl", "l" } }); break;
    case "cookie":
        CookieHelper.WriteCookie("c1", m);
        CookieHelper.WriteCookie("c2", "k", m);
        CookieHelper.WriteCookie("c3", "k", m, 10);
        CookieHelper.WriteCookie("c4", m, 10);
        break;
    case "read": o = string.Join("|", CookieHelper.GetCookie("c1"), CookieHelper.GetCookie("c2", "k"), CookieHelper.GetCookie("c3", "k"),
        CookieHelper.GetCookie("c4"), CookieHelper.GetCookie("c5"), CookieHelper.GetCookie("c2", "x")); break;
    case "log":
        Common.SysLog.Logger.WriteLog(m);
        try { throw new Exception("failed " + m); } catch (Exception ex) { Common.SysLog.Logger.WriteExceptionLog(ex); }
        break;
    case "tpl": o = CommonHelper.GetTemplate(m); break;
    case "tips":
        ShowMsgHelper.Alert_SuccessForCheckRecord("saved", "F1");
        ShowMsgHelper.ShowScript("shown()");
        ShowMsgHelper.RegisterScript(this, "registered()");
        break;
    case "diag": new DAL.DiagnosisDAL().Submit(new Hashtable { { "dDiagnosis", m } }, ""); break;
    case "type": new DAL.RecipeTemplateDAL().Submit(new Hashtable { { "rName", m } }, "", "Type_Form"); break;
    }
    if (o != null) { Response.Write(o); Response.End(); }
}
void Go(object sender, EventArgs e) { ShowMsgHelper.Alert_Error(up, "partial"); }
string Dump(Hashtable h) { return string.Join(";", h.Keys.Cast<string>().OrderBy(k => k).Select(k => k + "=" + h[k])); }
</script>
<form runat="server"><asp:ScriptManager ID="sm" runat="server" />
<select id="s1" runat="server" /><select id="s2" runat="server" /><select id="s3" runat="server" /><select id="s4" runat="server" />
<input id="t1" runat="server" /><asp:TextBox ID="tb" runat="server" /><select id="sel" runat="server"><option>1</option><option>2</option></select>
<input type="hidden" id="hid" runat="server" /><input type="checkbox" id="cb" runat="server" />
<textarea id="ta" runat="server" /><asp:Label ID="lbl" runat="server" />
<asp:UpdatePanel ID="up" runat="server"><ContentTemplate><asp:Button ID="go" runat="server" OnClick="Go" /></ContentTemplate></asp:UpdatePanel>
</form>
