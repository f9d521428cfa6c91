/*
 * Relays TCP traffic from a local listening endpoint to a fixed target endpoint. Start binds the
 * IPv4 listener and starts one accept thread running Proxy. For each accepted client, Proxy opens
 * a new connection to the target and hands both sockets to their own thread running ProxyLoop,
 * which copies bytes both ways until both sides have closed. Stop clears the running flag and
 * closes the listener, which ends the accept loop; socket pairs already open keep running until
 * they finish. The count of open pairs is a static counter shared by every forwarder instance.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    public class TcpPortForwarder
    {
        private readonly IPEndPoint _listenEndPoint;
        private readonly IPEndPoint _targetEndPoint;
        private Socket _listener;
        /// <summary>
        /// Changed only through Interlocked, because the accept thread increments it while each
        /// pair thread decrements it.
        /// </summary>
        private static int _openedSockets;
        /// <summary>
        /// Volatile so the accept thread sees the write made by Stop; after Stop, an Accept failure
        /// is treated as shutdown instead of being retried.
        /// </summary>
        private volatile bool _running = true;

        public TcpPortForwarder(IPAddress listenAddress, int listenPort, IPAddress targetAddress, int targetPort)
        {
            _listenEndPoint = new IPEndPoint(listenAddress, listenPort);
            _targetEndPoint = new IPEndPoint(targetAddress, targetPort);
        }

        /// <summary>
        /// Binds and listens with a backlog of 100 pending connections before the accept thread
        /// starts. A bind failure, such as the port already in use, is traced as fatal, the
        /// listener is closed and no thread is started.
        /// </summary>
        public void Start()
        {
            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                _listener.Bind(_listenEndPoint);
                _listener.Listen(100);

                Threads.Create(Proxy, nameof(Proxy)).Start();
            }
            catch (Exception ex)
            {
                Tracer.Fatal($"Failed to start listener: {_listenEndPoint}", ex, this, nameof(Start));
                _listener?.SafeClose();
            }
        }

        private void Proxy()
        {
            Tracer.Info($"Listening on {_listenEndPoint}, forwarding to {_targetEndPoint}", this, nameof(Proxy));

            while (_running)
            {
                Socket clientSocket = null;
                Socket targetSocket = null;

                try
                {
                    clientSocket = _listener.Accept();
                    Tracer.Info($"Client connected with remote: {clientSocket.RemoteEndPoint}.", this, nameof(Proxy));
                }
                catch (Exception ex)
                {
                    // Stop closes the listener, which makes the blocked Accept throw; with
                    // _running false that ends the loop, otherwise the error is traced and
                    // accepting resumes.
                    if (_running)
                    {
                        Tracer.Error($"Accept failed: {_targetEndPoint}", ex, this, nameof(Proxy));
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }

                try
                {
                    // The timeouts from AgentServiceConstants bound each blocking send and receive
                    // on the target socket; the client socket keeps the default settings.
                    targetSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                    {
                        ReceiveTimeout = (int)AgentServiceConstants.TcpPortForwarderReadWriteTimeout.TotalMilliseconds,
                        SendTimeout = (int)AgentServiceConstants.TcpPortForwarderReadWriteTimeout.TotalMilliseconds
                    };
                    targetSocket.Connect(_targetEndPoint);
                    Tracer.Info($"Target connection {_targetEndPoint} established.", this, nameof(Proxy));

                    Threads.Create(() => ProxyLoop(clientSocket, targetSocket), nameof(ProxyLoop)).Start();

                    int localCount = Interlocked.Increment(ref _openedSockets);
                    Tracer.Info($"Currently: {localCount} open socket pairs", this, nameof(Proxy));
                }
                catch (Exception ex)
                {
                    Tracer.Error($"Failed to connect to target: {_targetEndPoint}", ex, this, nameof(Proxy));
                    // If the target cannot be reached, the accepted client is closed at once and
                    // the loop waits for the next client; no pair is counted.
                    SocketExtension.SafeClose(clientSocket);
                    SocketExtension.SafeClose(targetSocket);
                }
            }
        }

        public void Stop()
        {
            _running = false;

            try
            {
                _listener?.Close();
                Tracer.Info($"Listener {_listenEndPoint} stopped.", this, nameof(Stop));
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Exception during Stop: {_listenEndPoint}", ex, this, nameof(Stop));
            }
        }

        /// <summary>
        /// Pumps data in both directions on one thread, using Socket.Select over both sockets and a
        /// single 4096-byte buffer, until each side has signalled end of stream. Any exception,
        /// including an error reported by Select or a receive timeout, closes both sockets, and the
        /// finally block decrements the open-pair count.
        /// </summary>
        private static void ProxyLoop(Socket clientSocket, Socket targetSocket)
        {
            try
            {
                // Disables Nagle's algorithm on both sockets so small relayed writes go out
                // without waiting to be combined.
                clientSocket.NoDelay = true;
                targetSocket.NoDelay = true;

                byte[] readBuffer = new byte[4096];

                List<Socket> listenForRead = new List<Socket>() { clientSocket, targetSocket };
                List<Socket> listenForErrors = new List<Socket>() { clientSocket, targetSocket };

                while (listenForRead.Count > 0)
                {
                    List<Socket> readList = new List<Socket>(listenForRead);
                    // Select trims the lists it is given down to the ready sockets, so a fresh
                    // copy of the read set is passed each time. The timeout is in microseconds: 10
                    // × 1000 × 1000 is 10 seconds, after which readList comes back empty and the
                    // loop selects again.
                    Socket.Select(readList, null, listenForErrors, 10 * 1000 * 1000);

                    if (listenForErrors.Count > 0)
                    {
                        throw new InvalidOperationException("Error occurred during read/write");
                    }

                    foreach (Socket readSocket in readList)
                    {
                        Socket writeSocket = readSocket == clientSocket ? targetSocket : clientSocket;
                        int bytesReadSize = readSocket.Receive(readBuffer);

                        // A zero-byte receive means that side closed its sending half, so sending
                        // is shut down on the other socket to pass the close on, and the closed
                        // side leaves the read set. E.g. when the client finishes its request, the
                        // target sees end of stream but can still send its reply back to the
                        // client. The loop ends once the target closes too.
                        if (bytesReadSize == 0)
                        {
                            writeSocket.Shutdown(SocketShutdown.Send);
                            listenForRead = listenForRead.Where(r => r != readSocket).ToList();
                        }
                        else
                        {
                            writeSocket.SendAll(readBuffer, bytesReadSize);
                        }
                    }
                }
                // Reached only after both directions have ended without an exception.
                clientSocket.ShutdownAndClose();
                targetSocket.ShutdownAndClose();
            }
            catch (Exception ex)
            {
                Tracer.Info("Connection closed: " + ex.Message, ex, typeof(TcpPortForwarder), nameof(ProxyLoop));
                SocketExtension.SafeClose(clientSocket);
                SocketExtension.SafeClose(targetSocket);
            }
            finally
            {
                int localCount = Interlocked.Decrement(ref _openedSockets);
                Tracer.Info($"Currently: {localCount} open socket pairs", typeof(TcpPortForwarder), nameof(ProxyLoop));
            }
        }
    }

    static class SocketExtension
    {
        /// <summary>
        /// Shutdown errors, for example on an already closed socket, are ignored so that Close
        /// still runs.
        /// </summary>
        public static void ShutdownAndClose(this Socket socket)
        {
            try
            {
                socket?.Shutdown(SocketShutdown.Both);
            }
            catch
            {

            }

            if (socket != null)
            {
                SafeClose(socket);
            }
        }

        /// <summary>
        /// Traces the remote endpoint, then closes the socket; any exception from either step is
        /// swallowed, and a null socket only traces an empty endpoint, so cleanup paths can call it
        /// on any socket they hold.
        /// </summary>
        public static void SafeClose(this Socket socket)
        {
            try
            {
                Tracer.Info($"Closing {socket?.RemoteEndPoint}", typeof(SocketException), nameof(SafeClose));
                socket?.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Send may accept fewer bytes than asked, so this keeps sending from a running offset
        /// until all bytesReadSize bytes are out. E.g. 4096 bytes with a first send of 1500
        /// continues at offset 1500 with 2596 left. A send that returns 0 throws, which ends
        /// ProxyLoop for that pair.
        /// </summary>
        public static void SendAll(this Socket socket, byte[] buffer, int bytesReadSize)
        {
            int bytesWrittenSize = 0;

            while (bytesWrittenSize < bytesReadSize)
            {
                int currentBytesReadSize = socket.Send(buffer, bytesWrittenSize, bytesReadSize - bytesWrittenSize, SocketFlags.None);

                if (currentBytesReadSize == 0)
                {
                    throw new InvalidOperationException("Failed during send all, Socket was closed or an error occurred");
                }

                bytesWrittenSize += currentBytesReadSize;
            }
        }
    }
}
