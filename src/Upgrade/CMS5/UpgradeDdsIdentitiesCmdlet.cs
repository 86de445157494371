using EPiServer.Install.CMS.Modules.CmdLets;
using EPiServer.Install.Common.AppDomains;
using EPiServer.Install.Common.Cmdlets;
using EPiServer.Install.WebServer;
using System.Management.Automation;

namespace EPiServer.Upgrade.CMS5
{
    /// <summary>
    /// Upgrades Dynamic Data Store identities so that they only contain their primary key value (optimal) and not the full type name (legacy).
    /// </summary>
    /// <example>
    /// C:\PS>$site = Get-EPiWebApplication -Path "Server/Site/Name"
    /// 
    /// C:\PS>Upgrade-EPiDdsIdentities -SelectedSite $site -Verbose
    /// 
    /// </example>
    [Cmdlet("Upgrade", "EPiDdsIdentities", SupportsShouldProcess = true)]
    public class UpgradeDdsIdentitiesCmdlet : InstallationCmdlet
    {
        /// <summary>
        /// The web server
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 0), ValidateNotNullOrEmpty]
        public WebApplication SelectedSite { get; set; }

        /// <summary>
        /// The upgrade needs the CMS site initialized, so it runs in an application domain created
        /// for the selected site.
        /// </summary>
        protected override void ProcessRecord()
        {
            var progressWritter = new CrossDomainProgressWrapper(InstallationManager);
            progressWritter.WriteProgress(Install.ProgressType.In_Progress, "Upgrading Dynamic Data Store Identities");
            progressWritter.WriteProgress(Install.ProgressType.In_Progress, "Initalizing CMS Site in AppDomain");
            var appDomainWrapper = new RunInAppDomainInstaller(true, InstallationManager, SelectedSite);
            appDomainWrapper.CreateAndAddInstaller<DdsIdentityUpgrader>();
            InstallationManager.Install(appDomainWrapper);
        }
    }
}
