using System;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Vmware.Guest
{
    public partial class VmwareGuestServiceProvider
    {
        /// <summary>
        /// Opens its own session to the host for the guest operations on virtualMachine; the guest
        /// account and drop folder are found when the service is deployed or checked.
        /// </summary>
        public VmwareGuestServiceProvider(HostBase host, VirtualMachineBase virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider, ILogProvider logProvider)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            vm = virtualMachine ?? throw new ArgumentNullException(nameof(virtualMachine));
            this.vmwareGuestHelperProvider = vmwareGuestHelperProvider;
            this.configProvider = configProvider;
            this.logProvider = logProvider ?? new BlankLogProvider();

            session = HostSessionHelper.CreateSession(host, this.logProvider);
            guestOperations = new GuestOperations(this.logProvider, session, vm.VirtualMachineSystemId, true);
            guestOperations.LoadGuestManagers();
        }
    }
}
