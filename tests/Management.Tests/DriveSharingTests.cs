using System;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Management.DriveSharing;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Xunit;

namespace Management.Tests
{
    /// <summary>
    /// How a dedicated host gets a share of a drive attached to the agent.
    /// </summary>
    public class DriveSharingTests
    {
        [Fact]
        public void RecordedShareThatNoLongerAnswersIsSharedAgain()
        {
            int shareCalls = 0;
            var agent = Stub.Of<IAgentCustomAuthService>((m, a) =>
            {
                shareCalls++;
                return new ServiceReturn<ShareDetails>(ServiceReturnResult.Success, null,
                    new ShareDetails { SharedAsPath = @"\\agent.example\Vellarel-new$", SharedAsCredentials = new NetworkCredential("1", "u", "p", "d") });
            });
            var proxyHelper = Stub.Of<IProxyHelper<IAgentCustomAuthService>>((m, a) =>
            {
                ((OpenConnectionDelegate<IAgentCustomAuthService>)a[1])(agent);
                return null;
            });
            var details = Stub.Of<IServiceConnectionDetails>((m, a) => m.Name == "get_ServerAddress" ? "agent.example" : null);
            // The recorded share is gone: preparing its path fails.
            var pool = Stub.Of<IBackupLocationPoolManager>((m, a) =>
                m.Name == nameof(IBackupLocationPoolManager.PrepareBackupLocation) ? throw new Exception("share not found") : (object)null);
            var sharing = new DriveSharing(new BlankLogProvider(), Stub.Of<IDriveProvider>((m, a) => null), Stub.Of<IBackupPathProviderV7>((m, a) => null),
                pool, Stub.Of<ISmbProvider>((m, a) => null), Stub.Of<IActiveDirectory>((m, a) => null), proxyHelper,
                Stub.Of<IConnectionManager>((m, a) => details));
            var location = new LocalBackupLocation
            {
                SharedAsPath = @"\\agent.example\Vellarel-old$",
                SharedAsCredentials = new NetworkCredential("1", "u", "p", "d")
            };

            sharing.PerformSharingIfNecessaryAndGetAccessibleLocation(location, HostType.DedicatedHost, HostOperatingSystemType.Windows, "host-1", "dedicated.example", true, false);

            Assert.Equal(1, shareCalls);
            Assert.Equal(@"\\agent.example\Vellarel-new$", location.SharedAsPath);
        }
    }
}
