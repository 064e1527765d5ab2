<%@ Page Language="C#" %>
<%@ Import Namespace="Common.SysSession" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(Request.Form["name"]))
        {
            SessionHelper.AddSessionUser(new SessionUser { Account = Request.Form["name"], Name = Request.Form["name"] });
            Response.Redirect("Patient.aspx");
        }
    }
</script>
<html>
<body>
    <form method="post" action="Login.aspx">
        Name: <input type="text" name="name" /> <input type="submit" value="Sign in" />
    </form>
</body>
</html>
