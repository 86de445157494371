// Stand-ins for Windows PowerShell's snap-in base classes, which PowerShell 7 lacks; PowerShell 7
// loads the cmdlets with Import-Module instead.
namespace System.Configuration.Install
{
    public class Installer
    {
    }
}

namespace System.Management.Automation
{
    public abstract class PSSnapIn : System.Configuration.Install.Installer
    {
        public abstract string Name { get; }

        public abstract string Vendor { get; }

        public abstract string VendorResource { get; }

        public abstract string Description { get; }

        public abstract string DescriptionResource { get; }
    }
}
