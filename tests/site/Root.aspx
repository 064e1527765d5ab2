<%@ Page Language="C#" Inherits="Common.SysPage.RootPage" %>
<%@ Import Namespace="System.Collections" %>
<script runat="server">
protected override void OnInit(EventArgs e) {
    if (Request["nocache"] != null) foreach (DictionaryEntry d in Cache) Cache.Remove((string)d.Key);
    base.OnInit(e);
}
public override void LoadPage() {
    if (Request["fail"] != null) throw new InvalidOperationException("load failed");
    if (!IsPostBack) ViewState["v"] = Request["v"];
    Response.Write("loaded:" + ViewState["v"] + ";");
}
public override void ActionControl(string action, ref string result) {
    if (action == "num") foreach (string s in Request["v"].Split(',')) result += "," + GetNum(decimal.Parse(s));
    else if (action == "app") {
        Hashtable ht = GetApplication();
        ht[Request["v"]] = 1;
        SetApplication(ht);
        result = GetApplication().Count.ToString();
    }
    else if (action == "mail") Common.SysEmail.EmailHelper.SendMail(Request["v"]);
    else throw new ArgumentException("no action " + action);
}
</script>
<form runat="server"></form>
