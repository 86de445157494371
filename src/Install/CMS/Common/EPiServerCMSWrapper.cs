using EPiServer.Install.Common.AppDomains;

namespace EPiServer.Install.CMS.Common
{
    /// <summary>
    /// Base of the installers that run on a started CMS site.
    /// </summary>
    public abstract class EPiServerCMSWrapper
    {
        /// <summary>
        /// Reports progress to the cmdlet that runs the installer.
        /// </summary>
        public CrossDomainProgressWrapper ProgressWrapper { get; set; }

        public virtual void Install()
        {
        }
    }
}
