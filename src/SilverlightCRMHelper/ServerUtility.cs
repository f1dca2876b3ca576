using System;
using System.Windows;

namespace SilverlightCRMHelper
{
    public static class ServerUtility
    {
        /// <summary>
        /// The CRM serves web resources at &lt;server&gt;/&lt;organization&gt;/WebResources/...: the organization is the segment before WebResources.
        /// </summary>
        public static string OrganizationName
        {
            get
            {
                string[] segments = Application.Current.Host.Source.AbsolutePath.Split('/');
                return segments[Array.IndexOf(segments, "WebResources") - 1];
            }
        }
    }
}
