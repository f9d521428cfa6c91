using System;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Vim25Api;

namespace Lannoto.Providers.Vmware.Guest
{
    public partial class VmwareGuestHelperProvider
    {
        /// <summary>
        /// Opens its own session to the host (disposed with this provider) and reaches the guest
        /// with the account that the guest service keeps for this machine. The service's drop
        /// folder is looked up now; when the machine or its tools are not running it stays unset,
        /// and CheckServiceStatus reports why.
        /// </summary>
        public VmwareGuestHelperProvider(HostBase host, VirtualMachineBase virtualMachine, IVmwareBackupProvider vmwareBackupProvider, VmwareGuestCredential credential, string tempFolder, ILogProvider logProvider)
        {
            LogProvider = logProvider;
            vm = virtualMachine ?? throw new ArgumentNullException(nameof(virtualMachine));
            this.vmwareBackupProvider = vmwareBackupProvider;
            this.tempFolder = tempFolder;

            guestAuth = new NamePasswordAuthentication
            {
                username = credential?.Username ?? string.Empty,
                password = credential?.Password ?? string.Empty,
                interactiveSession = false
            };

            session = HostSessionHelper.CreateSession(host, logProvider);
            guestOperations = new GuestOperations(logProvider, session, vm.VirtualMachineSystemId, true);
            guestOperations.LoadGuestManagers();
            serviceDropFolder = guestOperations.BuildDropFolderPath(guestAuth, out bool invalidCredentials);
            if (invalidCredentials)
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod(), null, "The guest service account was refused");
            }
        }
    }
}
