namespace EPiServer.Install.WebServer
{
    /// <summary>
    /// An application of a web server site, with its folder and its database.
    /// </summary>
    public class WebApplication
    {
        public string SiteName { get; set; }

        public string ApplicationName { get; set; }

        public string DestinationDirectory { get; set; }

        public string VirtualDirectory { get; set; }

        public string SiteDbConnectionString { get; set; }

        public string SiteDbProvider { get; set; }
    }
}
