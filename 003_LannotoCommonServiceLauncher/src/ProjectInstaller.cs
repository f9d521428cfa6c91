using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Lannoto.Common.ServiceLauncher
{
    /// <summary>
    /// Registers the host as an automatically started LocalSystem service under
    /// Constants.ServiceName, the name the uninstall path looks for.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = Constants.ServiceName,
                DisplayName = Constants.ServiceName,
                Description = Constants.ServiceDescription,
                StartType = ServiceStartMode.Automatic
            });
        }
    }
}
