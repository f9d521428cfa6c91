/*
 * Contract for testing a connection to a server address and port within a timeout. The log
 * provider is optional.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Net.Sockets;
using System.ServiceModel;

namespace Lannoto.Contracts.Interfaces.RemoteDataTransfer
{
    public interface IRemoteTransferTester
    {
        bool TestConnection(string serverAddress, string serverPort, TimeSpan timeout, ILogProvider logProvider = null);
    }
}
