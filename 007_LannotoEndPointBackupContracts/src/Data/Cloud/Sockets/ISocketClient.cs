/*
 * Socket client contract with an asynchronous connect returning a bool, a synchronous disconnect,
 * an endpoint activity broadcast, and connect and disconnect handlers.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.Activity.Endpoint;

namespace Lannoto.EndPointBackup.Contracts.Data.Cloud.Sockets
{
    public interface ISocketClient
    {
        void SocketClient_OnConnect();
        void SocketClient_OnDisconnect();

        void BroadcastActivity(ICollection<EndpointActivity> endpointActivityList);

        Task<bool> ConnectAsync();

        bool Disconnect();
    }
}
