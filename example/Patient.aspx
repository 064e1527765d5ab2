<%@ Page Language="C#" Inherits="Common.SysPage.RootPage" EnableEventValidation="false" %>
<%@ Import Namespace="Common.SysPage" %>
<%@ Import Namespace="DAL" %>
<script runat="server">
    public override void LoadPage()
    {
        ControlBindHelper.BindHtmlSelect(new PatientDAL().Query(""), patients, "pName", "pAddress", "");
    }

    public override void ActionControl(string action, ref string result)
    {
        if (action == "save")
        {
            result = new PatientDAL().Submit(ControlBindHelper.GetWebControls(this), "").ToString();
        }
    }
</script>
<html>
<body>
    <form id="form1" runat="server">
        <input type="hidden" name="action" value="save" />
        Name: <input type="text" id="pName" runat="server" />
        Address: <input type="text" id="pAddress" runat="server" />
        Telephone: <input type="text" id="pTelephone" runat="server" />
        Birth (yyyy-MM-dd): <input type="text" id="pBirth" runat="server" />
        Sex: <select id="pSex" runat="server"><option value="0">男</option><option value="1">女</option></select>
        <input type="submit" value="Save" />
        <p>Patients (saved: 200, already there: 100):</p>
        <select id="patients" runat="server" size="10"></select>
    </form>
</body>
</html>
