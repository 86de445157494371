using System.Management.Automation;

namespace EPiServer.Install.Common.Cmdlets
{
    /// <summary>
    /// Base of the installation cmdlets; holds the installation manager made for the cmdlet.
    /// </summary>
    public abstract class InstallationCmdlet : Cmdlet
    {
        private InstallationManager _installationManager;

        protected InstallationManager InstallationManager
        {
            get
            {
                return _installationManager ?? (_installationManager = new InstallationManager(this));
            }
        }
    }
}
