using System.Linq;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.Proxmox;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Xunit;

namespace Proxmox.Tests
{
    public class ProxmoxHostTests
    {
        [Fact]
        public void HostConnectsAndListsItsVirtualMachines()
        {
            using var host = new StandInHost();
            using var opera = new EnvironmentOpera(host.Connection, new ProxmoxControllerOptions());
            var pveHost = host.Settings;

            opera.TestHostConnection(pveHost, host.InstallationId, false, true, out bool server, out bool hypervisor, out var reason, out string hostName, Lannoto.Providers.Ssh.SshCommandProfile.ReasonableSync);

            Assert.Equal(FailedHostConnectionReason.None, reason);
            Assert.True(server && hypervisor);
            Assert.Equal("pve1", hostName);
            var vm = Assert.Single(opera.GetHostVirtualMachines(pveHost));
            Assert.Equal(("100", "web01"), (vm.VirtualMachineSystemId, vm.VirtualMachineName));
            Assert.Equal("scsi0", Assert.Single(opera.GetVirtualDisks(pveHost, vm)).ID);
        }
    }
}
