using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Vmware.BackupRestore
{
    public partial class VmwareRestoreProvider
    {
        /// <summary>
        /// Logs in to the host the restore goes to.
        /// </summary>
        private SessionManager CreateSession(HostBase host)
        {
            return HostSessionHelper.CreateSession(host, logProvider);
        }
    }
}
