/*
 * Checks that a server is reachable by asking it to download a file id it should not have. The
 * client is built from the WAN preset, with every timeout set to the given value and no retries,
 * throttling or verification. The download callback sets two fields, and the calling thread polls
 * them until a reply arrives or the timeout passes. The client is closed and disposed in every
 * case, including when the request fails.
 */
using System;
using System.Threading;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer
{
    /// <summary>
    /// Remote Transfer Tester allows the testing of a connection between server and client.
    /// Creates a client for every test but handles dispose/close etc.
    /// </summary>
    public class RemoteTransferTester : IRemoteTransferTester
    {
        /// <summary>
        /// A new client is built for each test. The two flags below are written by the callback and
        /// read by the waiting loop.
        /// </summary>
        private RemoteTransferClient client;
        private bool replyReceived;
        private bool connectionEstablished;

        /// <summary>
        /// Test the connection to the specified server on the specified port.
        /// </summary>
        public bool TestConnection(string serverAddress, string serverPort, TimeSpan timeout, ILogProvider logProvider = null)
        {
            // Resetting the flags stops a reply from an earlier test from making this one succeed.
            replyReceived = false;
            connectionEstablished = false;


            RemoteDataTransferConnectionDetails connectionDetails =
                ConnectionDetailsManager.GetPreconfiguredConnectionDetails(ConnectionDetailsManager.ConnectionDetailsType.WAN);
            connectionDetails.CloseTimeout = timeout;
            connectionDetails.OpenTimeout = timeout;
            connectionDetails.ReceiveTimeout = timeout;
            connectionDetails.SendTimeout = timeout;
            connectionDetails.Port = serverPort;
            connectionDetails.ServerAddress = serverAddress;
            // The server adds its endpoint under this name, so it must match the name the server
            // was started with.
            connectionDetails.WcfChannelName = "RemoteBinaryTransferServiceV5";

            RemoteDataTransferSettings settings = new RemoteDataTransferSettings
            {
                BlockRetryCount = 0,
                BlockRetryWait = 0,
                MaxDownloadBytesPerSecond = 0,
                MaxUploadBytesPerSecond = 0,
                VerifyEachBlock = false,
            };


            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }

            client = new RemoteTransferClient(
                logProvider, null, DataDownloaded);

            try
            {

                client.Initialize(1, connectionDetails);
                string error;
                // If the request cannot be sent, the client's error text is thrown as an
                // exception. The finally block still closes the client.
                if (!client.DownloadData(0, "TESTFILEID", settings, out error))
                {
                    throw new Exception(error);
                }
                DateTime now = DateTime.Now;
                while (!replyReceived)
                {
                    // The sleep comes before the timeout check, so the wait can run up to one
                    // second past the timeout, for example about 6 s for a 5 s timeout.
                    Thread.Sleep(1000);
                    if (DateTime.Now.Subtract(now) > timeout)
                    {
                        break;
                    }
                }

                // Returns false on timeout, and also when a reply came back with any result other
                // than QueueDoesNotExist.
                return replyReceived && connectionEstablished;

            }

            finally
            {
                if (client != null)
                    client.CloseAndDispose();
            }

        }

        /// <summary>
        /// Records that a reply was received.
        /// The connection counts as established when the server reports the test file as not found.
        /// </summary>
        private bool DataDownloaded(RemoteDataTransferDownloadEventArgs e)
        {
            replyReceived = true;
            connectionEstablished = (e.DownloadResult == RemoteDataTransferDequeueResult.QueueDoesNotExist);

            return true;
        }
    }
}
