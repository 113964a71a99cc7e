// Plain stand-in of SharePoint's Microsoft.SharePoint.Security and Microsoft.SharePoint.WebPartPages namespaces:
// the web part imports them but calls nothing in them, so each holds one empty type for the using directives.
namespace Microsoft.SharePoint.Security
{
    public class SharePointPermissionAttribute
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class SPWebPartManager
    {
    }
}
