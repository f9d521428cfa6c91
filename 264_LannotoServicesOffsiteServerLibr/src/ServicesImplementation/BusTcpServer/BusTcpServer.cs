/*
 * Accepts incoming bus TCP connections on a dedicated background thread and hands each client to
 * the job manager for routing. The constructor starts that thread at once. The thread creates and
 * starts the listener under a lock on the instance, then blocks in an accept loop. Close stops the
 * listener from the caller's thread, which ends the loop, and then waits for the thread with a
 * timeout. The thread's own cleanup also stops the listener and clears the thread field.
 */
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.OffsiteServer.Data.Bus;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Base.Utilities.String;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lannoto.Services.OffsiteServer.Library.ServicesImplementation.BusTcpServer
{
    public class BusTcpServer : IDisposable
    {
        private readonly IJobManager jobManager;
        private readonly int backlog;
        private readonly BusConnectionDetails connectionDetails;

        private Thread serverThread;
        private TcpListener listener;


        public int Port => this.connectionDetails.ListenEndPoint.Port;

        public IPAddress Address => this.connectionDetails.ListenEndPoint.Address;

        public BusTcpServer(IJobManager jobManager, int backlog, BusConnectionDetails connectionDetails)
        {    
            // Port zero is rejected along with negative ports, so the server never asks the system
            // for an ephemeral port.
            if (connectionDetails.ListenEndPoint.Port <= 0)
            {
                throw new ArgumentException("Port must be positive", "connectionDetails");
            }

            this.jobManager = jobManager;
            this.backlog = backlog;
            this.connectionDetails = connectionDetails;

            // The thread starts before the constructor returns, so listening begins
            // asynchronously. A failure to bind is only traced from the thread and is never thrown
            // to the caller.
            Thread serverThread = Threads.Create(this.ServerTreadFunc, "BusTcpServer");
            serverThread.Start();

            this.serverThread = serverThread;
        }

        private void ServerTreadFunc()
        {
            try
            {
                Tracer.Info(string.Format("Starting server thread (listening on {0})", this.connectionDetails.ListenEndPoint), this);
                lock (this)
                {
                    if (this.listener != null)
                    {
                        throw new InvalidOperationException();
                    }

                    this.listener = new TcpListener(this.connectionDetails.ListenEndPoint);
                    this.listener.Start(this.backlog);
                }

                while (true)
                {
                    Tracer.Info("Waiting for incoming connection", this);

                    // This blocks until a client connects. Once the listener is stopped, the call
                    // throws, or dereferencing the now null field throws instead. Either exception
                    // reaches the outer catch, which is the loop's only exit.
                    TcpClient client = this.listener.AcceptTcpClient();

                    try
                    {
                        Tracer.Info("Routing incoming bus connection from " + client.Client.RemoteEndPoint, this);
                        this.jobManager.RouteBusTcpClient(client);
                        Tracer.Info("Incoming bus was routed", this);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error("Error routing client", ex, this);
                        // A client that could not be routed is closed here; any failure while
                        // closing is swallowed so the loop keeps accepting.
                        try
                        {
                            client.Close();
                        }
                        catch
                        {
                            // Ignored because we're already handling an exception
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Error on server thread", ex, this);
            }
            finally
            {
                // This cleanup runs whether the loop ended through Close or through an unexpected
                // error.
                this.StopListener();
                this.serverThread = null;
            }
        }

        private void StopListener()
        {
            // The lock orders this call with listener creation on the server thread. Close and the
            // thread's cleanup can both call it, and a listener that was already stopped and
            // cleared is skipped.
            lock (this)
            {
                if (this.listener != null)
                {
                    try
                    {
                        Tracer.Info("Stopping listener", this);
                        this.listener.Stop();
                        this.listener = null;
                        Tracer.Info("Listener stopped", this);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed to stop listener", ex, this);
                    }
                }
            }
        }

        public void Close()
        {
            Tracer.Info("Closing server", this);
            this.StopListener();

            // Waits for the server thread, bounded by the bus service close timeout constant.
            Threads.Join(new[] { this.serverThread }, Contracts.Data.DataTransfer.Constants.DedupBusServiceCloseTimeout, this);

            Tracer.Info("Server closed", this);
        }

        /// <summary>
        /// This is an explicit interface member, so it is reached through IDisposable, for example
        /// in a using block. Exceptions from Close are logged as a warning instead of propagating.
        /// </summary>
        void IDisposable.Dispose()
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to close", ex, this);
            }
        }
    }
}
