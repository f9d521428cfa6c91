using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Services.Agent.Worker.Mappers;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// A backup location's status (CheckBackupLocationStatus): the status check reports a reachable
    /// location as Connected, which the page reads as a successful connection.
    /// </summary>
    public class BackupLocationStatusTests
    {
        [Fact]
        public void AConnectedLocationIsShownAsConnected()
        {
            var brief = BackupLocationMapper.MapStatus(new BackupLocationStatus { BackupLocationAvailablity = BackupLocationAvailablityStatus.Connected });

            Assert.True(brief.ConnectionSuccess);
        }
    }
}
