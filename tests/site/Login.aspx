<%@ Page Language="C#" Inherits="Common.SysPage.RootPage" %>
<%@ Import Namespace="Common.SysSession" %>
<script runat="server">
public override void LoadPage() {
    SessionHelper.AddSessionUser(new SessionUser { Name = "Dr. Li" });
    Response.Write(SessionHelper.GetSessionUser().Name);
}
</script>