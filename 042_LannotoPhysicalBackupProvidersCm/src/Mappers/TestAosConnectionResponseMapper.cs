/*
 * Translates the local AOS connection status into the platform's TestAosConnectionResponse. Each
 * of the five named statuses maps to the same-named member of the platform enum.
 */
using Lannoto.PhysicalBackup.Contracts.Data.LocationManagement;
using WelleRix.Contracts.Dto.InstructionResponses;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    internal static class TestAosConnectionResponseMapper
    {
        public static TestAosConnectionResponse ToTestAosConnectionResponse(this AosConnectionStatus aosConnectionStatus)
        {
            // A new response is built on each call, and only its status is set here.
            TestAosConnectionResponse response = new TestAosConnectionResponse();

            // A value outside the five cases matches no branch. The response's status then keeps
            // whatever default the platform enum has.
            switch (aosConnectionStatus)
            {
                case AosConnectionStatus.Connected:
                    response.aosConnectionStatus = WelleRix.Contracts.Dto.Enums.Common.AosConnectionStatus.Connected;
                    break;
                case AosConnectionStatus.IncorrectCredentials:
                    response.aosConnectionStatus = WelleRix.Contracts.Dto.Enums.Common.AosConnectionStatus.IncorrectCredentials;
                    break;
                case AosConnectionStatus.NotConnected:
                    response.aosConnectionStatus = WelleRix.Contracts.Dto.Enums.Common.AosConnectionStatus.NotConnected;
                    break;
                case AosConnectionStatus.StorageNotFound:
                    response.aosConnectionStatus = WelleRix.Contracts.Dto.Enums.Common.AosConnectionStatus.StorageNotFound;
                    break;
                case AosConnectionStatus.Unknown:
                    response.aosConnectionStatus = WelleRix.Contracts.Dto.Enums.Common.AosConnectionStatus.Unknown;
                    break;
            }

            return response;
        }
    }
}
