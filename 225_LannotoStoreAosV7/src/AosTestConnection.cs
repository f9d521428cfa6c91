/*
 * Checks that a server is reachable in two stages. First it starts a test session on the control
 * port and ends it, turning an error response from EndSession into an exception. Then it opens a
 * raw TCP connection to the data port, writes a ping string, and expects the pong string back. The
 * send and the receive share one 30-second deadline. A wrong reply throws TestConnectionFailed
 * with the data port.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using Lannoto.Common.Backup;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using SessionType = Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionType;

namespace Lannoto.Store.AosV7
{
    public class AosTestConnection : ITestConnection
    {
        /// <summary>
        /// BinaryWriter.Write(string) sends a length-prefixed string, and ReadString on the other
        /// end expects the same format, so the server must reply in that form.
        /// </summary>
        public const string BusPing = "*[LannotoPing]*";
        public const string BusPong = "*[LannotoPong]*";
        /// <summary>
        /// The 30 seconds cover the whole ping and pong exchange, not each step.
        /// </summary>
        public const int BusPingPongTimeout = 30000; //Wait for 30 seconds for bus ping pong
        private readonly IAosConnection aosConnection;
        private readonly ServerBackupLocation serverBackupLocation;


        public AosTestConnection(IAosConnection aosConnection, BackupLocation backupLocation)
        {
            this.aosConnection = aosConnection;
            // The cast runs in the constructor, so an unsuitable location fails when the object is
            // created.
            this.serverBackupLocation = (ServerBackupLocation)backupLocation;
        }

        public void TestConnection(ProductProtocolVersion productProtocolVersion)
        {
            var controlConnectionDetails = new ControlConnectionDetails
            {
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerPort = serverBackupLocation.ControlPort,
                UserName = serverBackupLocation.Username,
                Password = serverBackupLocation.Password,
                BaseUrl = "api",
                PasswordHash = ""
            };

            var details = new SessionDetails(SessionType.TestSession, serverBackupLocation.Username,
                serverBackupLocation.Password, productProtocolVersion);

            SessionResponse session = aosConnection.StartSession(controlConnectionDetails, details);
            // An error in the EndSession response throws here, before the data port is tried.
            aosConnection.EndSession(session.SessionId)
                .ThrowIfError();

            //test bus ping pong
            Deadline deadline = new Deadline(BusPingPongTimeout);
            // The TcpClient constructor connects synchronously, and the send timeout is taken from
            // what remains of the deadline after that.
            using (var client = new TcpClient(serverBackupLocation.ServerAddress, serverBackupLocation.DataPort) { SendTimeout = deadline.RemainingMillisNonNegative })
            using (var stream = client.GetStream())
            using (var bw = new BinaryWriter(stream, Encoding.UTF8))
            {
                bw.Write(BusPing);
                bw.Flush();

                // The receive timeout is set after the ping is sent. For example, if connecting
                // and sending took 4 seconds, about 26 seconds remain for the reply.
                client.ReceiveTimeout = deadline.RemainingMillisNonNegative;
                using (var br = new BinaryReader(stream))
                {
                    var ponged = br.ReadString();
                    // The reply must match the pong string exactly, including case.
                    if (ponged != BusPong)
                    {
                        Tracer.Fatal($"Bus pong failed", this, nameof(TestConnection));
                        throw new AosV7Exception("TestConnectionFailed", this.serverBackupLocation.DataPort.ToString());
                    }
                }
            }
        }
    }
}
