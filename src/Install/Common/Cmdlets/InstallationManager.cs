using System;
using System.Management.Automation;
using EPiServer.Install.Common.AppDomains;

namespace EPiServer.Install.Common.Cmdlets
{
    /// <summary>
    /// Runs installers for a cmdlet and reports their progress to it.
    /// </summary>
    public class InstallationManager
    {
        private readonly Cmdlet _cmdlet;
        private int _percentComplete;

        public InstallationManager(Cmdlet cmdlet)
        {
            _cmdlet = cmdlet;
        }

        /// <summary>
        /// Asks the cmdlet whether the action may be done; false under -WhatIf.
        /// </summary>
        public bool ShouldProcess(string target, string action)
        {
            return _cmdlet.ShouldProcess(target, action);
        }

        /// <summary>
        /// Runs the installer; an exception from it ends the cmdlet with an error.
        /// </summary>
        public void Install(RunInAppDomainInstaller installer)
        {
            if (!ShouldProcess(installer.DestinationDirectory, "Install"))
            {
                return;
            }
            try
            {
                installer.Install();
            }
            catch (Exception e)
            {
                _cmdlet.ThrowTerminatingError(new ErrorRecord(e, "InstallationFailed", ErrorCategory.NotSpecified, installer.DestinationDirectory));
            }
        }

        public void WriteProgress(ProgressType progressType, string message)
        {
            switch (progressType)
            {
                case ProgressType.Warning:
                    _cmdlet.WriteWarning(message);
                    break;
                case ProgressType.Error:
                    _cmdlet.WriteError(new ErrorRecord(new Exception(message), "InstallationError", ErrorCategory.NotSpecified, null));
                    break;
                default:
                    _cmdlet.WriteVerbose(message);
                    break;
            }
        }

        public void WriteProgress(Exception exception, string message)
        {
            var errorRecord = new ErrorRecord(exception, "InstallationError", ErrorCategory.NotSpecified, null);
            errorRecord.ErrorDetails = new ErrorDetails(message + ": " + exception.Message);
            _cmdlet.WriteError(errorRecord);
        }

        /// <summary>
        /// Moves the progress bar on by the given percent, up to 100.
        /// </summary>
        public void AddProgressPercentComplete(int percent)
        {
            _percentComplete = Math.Min(100, _percentComplete + percent);
            _cmdlet.WriteProgress(new ProgressRecord(0, "Installing", _percentComplete + "% complete") { PercentComplete = _percentComplete });
        }
    }
}
