/*
 * Socket connection contract: an async connect and a sync disconnect, each yielding a bool, plus
 * connect and disconnect handlers and an activity broadcast.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud.Sockets
{
    public interface ISocketClient
    {
        void SocketClient_OnConnect();

        void SocketClient_OnDisconnect();

        void BroadcastActivity(ICollection<JobProgress> jobProgressList);
        Task<bool> ConnectAsync();
        bool Disconnect();
    }
}
