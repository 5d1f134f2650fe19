<%@ Page Language="C#" EnableEventValidation="false" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Import Namespace="System.Security.Principal" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Import Namespace="Microsoft.SharePoint.WebPartPages" %>
<%@ Import Namespace="AEUPFilterWebpart" %>
<script runat="server">
    // Stands in for the SharePoint page: it applies the part's stored properties (here, from the query string),
    // signs the user in, consumes the part's filter connection and renders the part and, with edit=1, its tool pane.
    public class HostedFilter : AEUPFilter
    {
        public void RenderInto(HtmlTextWriter writer)
        {
            RenderContents(writer);
        }
    }

    HostedFilter filter;

    protected override void OnInit(EventArgs e)
    {
        Context.User = new GenericPrincipal(new GenericIdentity(ConfigurationManager.AppSettings["SignedInUser"]), new string[0]);
        filter = new HostedFilter();
        filter.ID = "filter";
        foreach (string name in new string[] { "Title", "Label", "FilterType", "UserProfileProperty", "DefaultValue", "Options", "Layout", "FilterCSS", "LabelCSS", "FilterControlCSS", "CacheDuration", "RememberLastValue" })
        {
            if (Request.QueryString[name] != null)
            {
                PropertyDescriptor property = TypeDescriptor.GetProperties(filter)[name];
                property.SetValue(filter, property.Converter.ConvertFromInvariantString(Request.QueryString[name]));
            }
        }
        // In the form, the part takes part in the page's life; kept out of the page's PreRender and Render.
        filter.Visible = false;
        form.Controls.Add(filter);
        base.OnInit(e);
    }
</script>
<html>
<body>
<form id="form" runat="server">
<%
    // Shown from here on, after the page's PreRender, which Mono cannot run on a web part.
    filter.Visible = true;
    ITransformableFilterValues connection = filter.SetConnectionInterface();
    string parameterName = connection.ParameterName;
    string parameterValues = String.Join(", ", connection.ParameterValues);
    filter.RenderInto(new HtmlTextWriter(Response.Output));
%>
<p id="consumer"><%= HttpUtility.HtmlEncode(parameterName + " = " + parameterValues) %></p>
<%
    if (Request.QueryString["edit"] == "1")
    {
        foreach (EditorPart part in filter.CreateEditorParts())
        {
            part.Page = this;
            part.RenderControl(new HtmlTextWriter(Response.Output));
        }
    }
%>
</form>
</body>
</html>
