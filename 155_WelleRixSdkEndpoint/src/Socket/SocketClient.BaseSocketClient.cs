using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Sdk.Base.Socket;
using WelleRix.Sdk.Contracts.Data.Socket;
using WelleRix.Sdk.Contracts.Interfaces.Socket;

namespace WelleRix.Sdk.Endpoint.Socket
{
    internal partial class SocketClient
    {
        /// <summary>
        /// Creates the base socket client on first use, under BaseSocketClientSyncRoot, and wires
        /// its connection and instruction events to this client.
        /// </summary>
        private IBaseSocketClient GetBaseSocketClient()
        {
            if (baseSocketClient == null)
            {
                lock (BaseSocketClientSyncRoot)
                {
                    if (baseSocketClient == null)
                    {
                        var client = new BaseSocketClient(logProvider, GetSocketConnectionDetails(), new SocketSettings(ConsumerType.LannotoEndpointBackup, protocolVersion));
                        client.OnConnect += SocketClient_OnConnect;
                        client.OnDisconnect += SocketClient_OnDisconnect;
                        client.OnInstructionReceived += SocketClient_OnInstructionReceived;
                        baseSocketClient = client;
                    }
                }
            }

            return baseSocketClient;
        }
    }
}
