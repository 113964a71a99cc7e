<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Reflection" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    // Does the host's part, as far as Mono's ASP.NET lets it: SharePoint loads the web part into a page, sets the
    // properties that its tool pane holds (here: the query string's), and in edit mode creates its editor parts, then renders it and them.
    // OnPreRender, with the licence check, is not called: Mono can't compile it.
    IxtaTo.WelreTix part = new IxtaTo.WelreTix();
    EditorPartCollection editors = EditorPartCollection.Empty;

    protected void Page_Init(object sender, EventArgs e)
    {
        part.ID = "tw";
        foreach (string name in Request.QueryString.AllKeys)
        {
            PropertyInfo property = name == null ? null : part.GetType().GetProperty(name);
            if (property != null && property.CanWrite)
                property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(Request.QueryString[name]), null);
        }
        holder.Controls.Add(part); // in the form: a postback reaches its hidden fields and its timer
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        // Mono's Cache leaves the timer entry of an item that is replaced after it expired, and that entry later removes
        // the new item (the web part's "_Count" one). Reading every item first removes the expired ones for good.
        foreach (DictionaryEntry item in Cache) Cache.Get((string)item.Key);
        part.FindControl("tw"); // builds the web part's children (CreateChildControls)
        if (Request.QueryString["edit"] == "1") editors = part.CreateEditorParts(); // edit mode: the editor zone asks for them
    }

    // The page's PreRender runs before its children's: hidden, the web part's OnPreRender is never called.
    // Its timer's client script isn't registered then either, so the page posts itself back after the timer's interval.
    protected void Page_PreRender(object sender, EventArgs e)
    {
        holder.Visible = false;
        System.Web.UI.Timer timer = part.FindControl(part.ID + "_WelreTixTimer1") as System.Web.UI.Timer;
        if (timer != null)
            ClientScript.RegisterStartupScript(GetType(), "refresh", "setTimeout(function () { " + ClientScript.GetPostBackEventReference(timer, "") + "; }, " + timer.Interval + ");", true);
    }

    // Called while the page renders: the web part's controls may only render then.
    string WebPartHtml()
    {
        StringWriter html = new StringWriter();
        HtmlTextWriter writer = new HtmlTextWriter(html);
        typeof(IxtaTo.WelreTix).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(part, new object[] { writer });
        foreach (EditorPart editor in editors) editor.RenderControl(writer);
        return html.ToString();
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>IxtaTo web part</title>
</head>
<body>
    <form runat="server">
        <%-- the web part is hidden in the control tree: a partial (asynchronous) postback of its timer would update nothing --%>
        <asp:ScriptManager runat="server" EnablePartialRendering="false" />
        <asp:PlaceHolder ID="holder" runat="server" />
        <%= WebPartHtml() %>
    </form>
</body>
</html>
