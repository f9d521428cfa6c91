using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class ConnectionStatusMapper
    {
        /// <summary>
        /// Always returns a new response; any status not listed is reported as Unknown.
        /// </summary>
        public static PhysicalServerHostConnectionStatusResponse ToPhysicalServerHostConnectionStatusResponse(
            this Contracts.Data.ConnectionStatus.ConnectionStatus connectionStatus)
        {
            PhysicalServerHostConnectionStatusResponse physicalServerHostConnectionStatusResponse =
                new PhysicalServerHostConnectionStatusResponse();
            switch (connectionStatus)
            {
                // An authentication failure is reported to the console as a deleted access key.
                case Contracts.Data.ConnectionStatus.ConnectionStatus.PhysicalServerSdkAuthenticationFailed:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.PhysicalServerAccessKeyDeleted;
                    break;
                case Contracts.Data.ConnectionStatus.ConnectionStatus.BackupAgentConnectionFailed:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.BackupAgentConnectionFailed;
                    break;
                case Contracts.Data.ConnectionStatus.ConnectionStatus.RestrictedModeOn:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.RestrictedModeOn;
                    break;
                case Contracts.Data.ConnectionStatus.ConnectionStatus.LicenseUnlicensed:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.LicenseUnlicensed;
                    break;
                case Contracts.Data.ConnectionStatus.ConnectionStatus.Connected:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.Connected;
                    break;
                default:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.Unknown;
                    break;
            }
            return physicalServerHostConnectionStatusResponse;
        }
    }
}
