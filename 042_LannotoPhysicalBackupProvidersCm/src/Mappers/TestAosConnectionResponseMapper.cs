using Lannoto.PhysicalBackup.Contracts.Data.LocationManagement;
using WelleRix.Contracts.Dto.InstructionResponses;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    internal static class TestAosConnectionResponseMapper
    {
        public static TestAosConnectionResponse ToTestAosConnectionResponse(this AosConnectionStatus aosConnectionStatus)
        {
            TestAosConnectionResponse response = new TestAosConnectionResponse();

            // A status not listed leaves the response field at its default value.
            switch (aosConnectionStatus)
            {
                case AosConnectionStatus.MatchedAccess:
                    response.aosConnectionStatus = WelleRix.Contracts.Dto.Enums.Common.AosConnectionStatus.MatchedAccess;
                    break;
                case AosConnectionStatus.InvalidCredentials:
                    response.aosConnectionStatus = WelleRix.Contracts.Dto.Enums.Common.AosConnectionStatus.InvalidCredentials;
                    break;
                case AosConnectionStatus.InvalidServerUri:
                    response.aosConnectionStatus = WelleRix.Contracts.Dto.Enums.Common.AosConnectionStatus.InvalidServerUri;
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
