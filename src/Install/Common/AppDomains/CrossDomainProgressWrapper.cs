/*
 * Forwards an installer's progress unchanged to the InstallationManager given at construction,
 * which shows warnings as cmdlet warnings, errors as error records and other kinds as verbose
 * output. RunInAppDomainInstaller gives each installer it builds one of these wrappers.
 */
using System;
using EPiServer.Install.Common.Cmdlets;

namespace EPiServer.Install.Common.AppDomains
{
    /// <summary>
    /// Hands the progress of an installer on to the installation manager of its cmdlet.
    /// </summary>
    public class CrossDomainProgressWrapper
    {
        private readonly InstallationManager _installationManager;

        public CrossDomainProgressWrapper(InstallationManager installationManager)
        {
            _installationManager = installationManager;
        }

        public void WriteProgress(ProgressType progressType, string message)
        {
            _installationManager.WriteProgress(progressType, message);
        }

        public void WriteProgress(Exception exception, string message)
        {
            _installationManager.WriteProgress(exception, message);
        }

        /// <summary>
        /// Adds to the manager's running total, which is capped at 100; for example, steps of 40,
        /// 40 and 40 show 40, 80, then 100.
        /// </summary>
        public void AddProgressPercentComplete(int percent)
        {
            _installationManager.AddProgressPercentComplete(percent);
        }
    }
}
