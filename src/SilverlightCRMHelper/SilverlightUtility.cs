/*
 * Builds an organization-service client for the server and organization that the page was loaded
 * from.
 */
using System;
using System.ServiceModel;
using System.Windows;
using SilverlightCRMHelper.Model;

namespace SilverlightCRMHelper
{
    public static class SilverlightUtility
    {
        /// <summary>
        /// The organization service of the CRM server that the page was loaded from: &lt;server&gt;/&lt;organization&gt;/XRMServices/2011/Organization.svc/web
        /// </summary>
        public static OrganizationServiceClient GetSoapService()
        {
            // The leading slash replaces the whole path but keeps the scheme, host and port: a
            // page under /Contoso/WebResources/ gives
            // /Contoso/XRMServices/2011/Organization.svc/web.
            Uri serviceUrl = new Uri(Application.Current.Host.Source, "/" + ServerUtility.OrganizationName + "/XRMServices/2011/Organization.svc/web");

            // Over https the transport is encrypted; over http the credentials are sent without
            // encryption.
            var binding = new BasicHttpBinding(Uri.UriSchemeHttps.Equals(serviceUrl.Scheme) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                SendTimeout = TimeSpan.FromMinutes(10)
            };

            return new OrganizationServiceClient(binding, new EndpointAddress(serviceUrl));
        }
    }
}
