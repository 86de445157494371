using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Reflection;
using EPiServer.Install.CMS.Common;
using EPiServer.Install.Common.Cmdlets;
using EPiServer.Install.WebServer;
using EPiServer.Stubs;
using Oracle.DataAccess.Client;

namespace EPiServer.Install.Common.AppDomains
{
    /// <summary>
    /// Runs installers on a site as its own application domain would. .NET has one application
    /// domain a process, so the site is prepared in the cmdlet's process.
    /// </summary>
    public class RunInAppDomainInstaller
    {
        private readonly InstallationManager _installationManager;
        private readonly List<EPiServerCMSWrapper> _installers = new List<EPiServerCMSWrapper>();

        public RunInAppDomainInstaller(bool shadowCopy, InstallationManager installationManager, WebApplication webApplication)
            : this(shadowCopy, installationManager, webApplication.DestinationDirectory, webApplication.VirtualDirectory)
        {
        }

        public RunInAppDomainInstaller(bool shadowCopy, InstallationManager installationManager, string destinationDirectory, string virtualDirectory)
        {
            _installationManager = installationManager;
            DestinationDirectory = destinationDirectory;
        }

        public string DestinationDirectory { get; private set; }

        public void CreateAndAddInstaller<T>() where T : EPiServerCMSWrapper
        {
            CreateAndAddInstaller<T>(null);
        }

        /// <summary>
        /// Builds the installer through its constructor that takes the arguments, internal ones
        /// included, and gives it a progress wrapper.
        /// </summary>
        public void CreateAndAddInstaller<T>(object[] args) where T : EPiServerCMSWrapper
        {
            var installer = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
            installer.ProgressWrapper = new CrossDomainProgressWrapper(_installationManager);
            _installers.Add(installer);
        }

        /// <summary>
        /// Registers the data providers that .NET Framework's machine.config listed, starts the CMS
        /// from the site's web.config, then runs each installer in order.
        /// </summary>
        public void Install()
        {
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlClientFactory.Instance);
            DbProviderFactories.RegisterFactory("Oracle.DataAccess.Client", OracleClientFactory.Instance);
            CmsSite.Initialize(DestinationDirectory);
            foreach (var installer in _installers)
            {
                installer.Install();
            }
        }
    }
}
