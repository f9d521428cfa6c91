/*
 * Gathers the five cloud API clients and the socket client behind one provider. It also exposes
 * the latest CMC connection state and a settings cache update, and it can decrypt strings and
 * clear the cryptography provider.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Sockets;

namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
    public interface ICmcClientProvider
    {
        IAccess Access { get; }
        IBilling Billing { get; }
        IInfrastructure Infrastructure { get; }
        ILicensing Licensing { get; }
        IReporting Reporting { get; }

        ISocketClient SocketClient { get; }

        CmcConnectionState LatestCmcConnectionStateUpdate { get; }

        void ClearCryptographyProvider();
        void UpdateCmcSettingsCache(CmcSettings cmcSettings);
        string DecryptString(string encryptedString);
    }
}
