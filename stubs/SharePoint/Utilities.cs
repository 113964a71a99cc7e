// Plain stand-in of SharePoint's Microsoft.SharePoint.Utilities (SPUtility, SPEncode).
using System;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>The time from <paramref name="from"/> to <paramref name="to"/> as text, such as "5 minutes ago".</summary>
        public static string TimeDeltaAsString(DateTime from, DateTime to)
        {
            TimeSpan delta = to - from;
            if (delta.TotalHours < 1) return Ago((int)delta.TotalMinutes, "minute");
            if (delta.TotalDays < 1) return Ago((int)delta.TotalHours, "hour");
            return Ago((int)delta.TotalDays, "day");
        }

        private static string Ago(int count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s") + " ago";
        }
    }

    public static class SPEncode
    {
        public static string HtmlEncode(string text)
        {
            return HttpUtility.HtmlEncode(text);
        }
    }
}
