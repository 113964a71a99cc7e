// Plain stand-in of SharePoint's Microsoft.SharePoint.Administration.SPFarm: a SharePoint 2016 farm.
using System;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local { get { return new SPFarm(); } }

        public Version BuildVersion { get { return new Version(16, 0, 4351, 1000); } }
    }
}
