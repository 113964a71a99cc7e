// Plain stand-in of SharePoint's Microsoft.SharePoint namespace (SPContext, SPWeb, SPUser):
// the current user is the account that runs the process.
using System;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current { get { return new SPContext(); } }

        public SPWeb Web { get { return new SPWeb(); } }
    }

    public class SPWeb
    {
        public SPUser CurrentUser
        {
            get { return new SPUser { LoginName = Environment.UserDomainName + "\\" + Environment.UserName, Name = Environment.UserName }; }
        }
    }

    public class SPUser
    {
        public string LoginName { get; set; }

        public string Name { get; set; }
    }
}
