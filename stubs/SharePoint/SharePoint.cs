// Stand-in for SharePoint Server (Microsoft.SharePoint), which cannot be had here: the farm, the
// elevation of privileges and the service context, as far as the web part calls them.
using System;

namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        // The stand-in has no privileges to raise: it runs the code as it is.
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPServiceContext
    {
        private static readonly SPServiceContext current = new SPServiceContext();

        public static SPServiceContext Current
        {
            get { return current; }
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private static readonly SPFarm local = new SPFarm();

        public static SPFarm Local
        {
            get { return local; }
        }

        // SharePoint Server 2016 and later report 16.
        public Version BuildVersion
        {
            get { return new Version(16, 0, 0, 0); }
        }
    }
}
