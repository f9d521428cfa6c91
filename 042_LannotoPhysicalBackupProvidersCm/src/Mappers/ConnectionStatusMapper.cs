/*
 * Turns the agent's ConnectionStatus enum into the PhysicalServerHostConnectionStatusResponse that
 * the WelleRix physical server SDK expects. A fresh response object is built on every call, and
 * only its HostConnectionStatus is set.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class ConnectionStatusMapper
    {
        /// <summary>
        /// Never returns null: the response is created before the switch, so even an unrecognised
        /// status produces an object for the caller to send.
        /// </summary>
        public static PhysicalServerHostConnectionStatusResponse ToPhysicalServerHostConnectionStatusResponse(
            this Contracts.Data.ConnectionStatus.ConnectionStatus connectionStatus)
        {
            PhysicalServerHostConnectionStatusResponse physicalServerHostConnectionStatusResponse =
                new PhysicalServerHostConnectionStatusResponse();
            // Each of the five known statuses copies across to the member of the same name, so
            // RestrictedModeOn becomes PhysicalServerHostConnectionStatus.RestrictedModeOn and
            // FailedAuthentication stays distinct from a plain Failed.
            switch (connectionStatus)
            {
                case Contracts.Data.ConnectionStatus.ConnectionStatus.FailedAuthentication:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.FailedAuthentication;
                    break;
                case Contracts.Data.ConnectionStatus.ConnectionStatus.Failed:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.Failed;
                    break;
                case Contracts.Data.ConnectionStatus.ConnectionStatus.RestrictedModeOn:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.RestrictedModeOn;
                    break;
                case Contracts.Data.ConnectionStatus.ConnectionStatus.LicenseUnlicensed:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.LicenseUnlicensed;
                    break;
                case Contracts.Data.ConnectionStatus.ConnectionStatus.Success:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.Success;
                    break;
                // Any status without its own case is reported as Unknown instead of throwing, so
                // callers always receive a defined status.
                default:
                    physicalServerHostConnectionStatusResponse.HostConnectionStatus = PhysicalServerHostConnectionStatus.Unknown;
                    break;
            }
            return physicalServerHostConnectionStatusResponse;
        }
    }
}
