/*
 * Holds the IP endpoint a bus connection listens on; it stays null until assigned.
 */
using System.Net;

namespace Lannoto.Contracts.OffsiteServer.Data.Bus
{
    public class BusConnectionDetails
    {
        public IPEndPoint ListenEndPoint { get; set; }
    }
}
