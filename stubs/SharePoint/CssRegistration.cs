// Plain stand-in of SharePoint's Microsoft.SharePoint.WebControls.CssRegistration.
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Microsoft.SharePoint.WebControls
{
    public class CssRegistration
    {
        /// <summary>Adds a stylesheet link for <paramref name="url"/> to the head of the page being processed.</summary>
        public static void Register(string url)
        {
            HtmlLink link = new HtmlLink { Href = url };
            link.Attributes["rel"] = "stylesheet";
            ((Page)HttpContext.Current.Handler).Header.Controls.Add(link);
        }
    }
}
