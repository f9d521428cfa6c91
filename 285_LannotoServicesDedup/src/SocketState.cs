/*
 * Holds per-connection state: the client socket, flags for authentication, insufficient memory and
 * graceful disconnect, a blocking queue of MessageTransmission items for writing, and a realm
 * Guid.
 */
using System.Net.Sockets;
using Lannoto.Base.Collections;
using Lannoto.Providers.Deduplication.Service;

namespace Lannoto.Services.Dedup
{
    public class SocketState
    {
        public Socket ClientSocket { get; set; }

        public bool Authenticated { get; set; }

        public bool InsufficientMemory { get; set; }

        public bool DisconnectedGracefully { get; set; }

        public BlockingQueueV2<MessageTransmission> WriteBlockingQueue { get; set; }

        public System.Guid RealmIdGuid { get; set; }
    }
}
