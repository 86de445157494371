using System.Management.Automation;
using EPiServer.Install.CMS.Common;
using EPiServer.Install.CMS.Modules.CmdLets;
using EPiServer.Install.Common.AppDomains;
using EPiServer.Install.Common.Cmdlets;
using EPiServer.Install.WebServer;

namespace EPiServer.Install.CMS.Modules.CmdLets
{
    /// <summary>
    /// This cmdlet copies long string HTML settings to page definitions.
    /// </summary>
    /// <example>
    /// C:\PS>$site = Get-EPiWebApplication -Path "Server/Site/Name"
    /// 
    /// C:\PS>Set-EPiLongStringSettings -destinationDirectory $site.DestinationDirectory -VirtualDirectory $site.VirtualDirectory -Verbose
    /// </example>
    [Cmdlet(VerbsCommon.Set, "EPiLongStringSettings", SupportsShouldProcess = true)]
    public class SetLongStringSettings : InstallationCmdlet
    {
        /// <summary>
        /// The destination directory for the web server
        /// </summary>
        [Parameter(Position = 0, Mandatory = true), ValidateNotNullOrEmpty]
        public string DestinationDirectory { get; set; }

        /// <summary>
        /// The virtual folder path for the web server
        /// </summary>
        [Parameter(Position = 1)]
        public string VirtualDirectory { get; set; }

        /// <summary>
        /// Runs the conversion inside the site's own application domain; the root path is used when
        /// no virtual directory is given.
        /// </summary>
        protected override void ProcessRecord()
        {
            var appDomainWrapper = new RunInAppDomainInstaller(true, InstallationManager, DestinationDirectory, VirtualDirectory ?? "/");
            appDomainWrapper.CreateAndAddInstaller<ConvertLongStringSettingsWrapper>();
            InstallationManager.Install(appDomainWrapper);
        }
    }
}
