// Stand-in for the IIS web server's administration, compiled into EPiServer.Install: the web
// server's sites are the folders under the folder that the environment variable IIS_SITES_ROOT
// names, and an application's folder is its path below its site's folder.
using System;
using System.IO;
using System.Xml;
using EPiServer.Stubs;

namespace EPiServer.Install.WebServer
{
    public class IIS
    {
        /// <summary>
        /// Gives the application with its folder and the EPiServerDB connection string of its web.config.
        /// </summary>
        public WebApplication GetWebApplication(string siteName, string applicationName)
        {
            string sitesRoot = Environment.GetEnvironmentVariable("IIS_SITES_ROOT")
                ?? throw new InvalidOperationException("Set IIS_SITES_ROOT to the folder that holds the web server's sites.");
            string destinationDirectory = Path.Combine(sitesRoot, siteName, applicationName.Trim('/'));
            XmlElement connectionString = CmsSite.ReadConnectionString(destinationDirectory);
            return new WebApplication
            {
                SiteName = siteName,
                ApplicationName = applicationName,
                DestinationDirectory = destinationDirectory,
                VirtualDirectory = applicationName,
                SiteDbConnectionString = connectionString.GetAttribute("connectionString"),
                SiteDbProvider = connectionString.GetAttribute("providerName")
            };
        }
    }
}
