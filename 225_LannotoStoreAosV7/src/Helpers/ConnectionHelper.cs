/*
 * Opens the TCP data connection to a backup server, retrying until a limit or a stop request ends
 * the attempts. Each attempt first closes any earlier connection, connects to the address and data
 * port, and writes one TxFrame built from the authorisation token and the bus payload size before
 * returning the network stream. Three limits apply: consecutive attempts in this call, total
 * attempts across every call on this instance, and a deadline that starts with each call. The
 * instance owns the TcpClient until Dispose, or the next attempt, closes it.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.OptionSupport;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.ExceptionServices;
using Lannoto.Store.Buses;

namespace Lannoto.Store.AosV7.Helpers
{
    public class ConnectionHelper : IDisposable
    {
        /// <summary>
        /// True only until the first attempt starts, because the total count is never reset.
        /// </summary>
        public bool FirstConnect => _totalConnectionAttempts == 0;
        /// <summary>
        /// Checked before each attempt and after each wait, so setting it stops the retries without
        /// a further connect.
        /// </summary>
        public bool Ending = false;

        private readonly string _serverAddress;
        private TcpClient _currentConnection;
        /// <summary>
        /// Counts every attempt across all calls. For example, with 3 consecutive and 5 total
        /// allowed, a first call that fails three times leaves 3, so a later call gets only 2
        /// attempts.
        /// </summary>
        private int _totalConnectionAttempts;

        private readonly int _dataPort;
        private readonly byte[] _authorisationToken;
        private readonly IOBSCommonOptions _obsCommonOptions;
        private readonly IOBSClientOptions _obsClientOptions;

        public ConnectionHelper(string serverAddress, int dataPort, byte[] authorisationToken, IOBSCommonOptions obsCommonOptions, IOBSClientOptions obsClientOptions)
        {
            _serverAddress = serverAddress;
            _dataPort = dataPort;
            _authorisationToken = authorisationToken;
            _obsCommonOptions = obsCommonOptions;
            _obsClientOptions = obsClientOptions;
            _totalConnectionAttempts = 0;
            Ending = false;
        }

        public Stream EstablishDataConnection()
        {
            int consecutiveAttemptCount = 0;

            // Created on each call, so the timeout covers only this call's retries.
            var deadline = (Common.Core.Deadline)_obsCommonOptions.ConsecutiveFailedConnectionAttemptsTimeout;

            ExceptionDispatchInfo exceptionInfo = null;

            while (consecutiveAttemptCount < _obsClientOptions.MaxConsecutiveFailedConnectionAttempts &&
                   (_totalConnectionAttempts < _obsCommonOptions.MaxFailedConnectionAttempts) &&
                   !deadline.Expired &&
                   !Ending)
            {
                // The wait comes only between attempts, never before the first.
                if (consecutiveAttemptCount > 0)
                {
                    Tracer.Info("Waiting before attempting to reconnect", this);

                    Thread.Sleep(_obsClientOptions.ConsecutiveFailedConnectionAttemptsDelay);

                    if (Ending)
                    {
                        break;
                    }
                }

                consecutiveAttemptCount++;
                _totalConnectionAttempts++;

                try
                {
                    // Inside the try, so a failure while closing the old connection counts as a
                    // failed attempt.
                    Dispose();

                    Tracer.Info($"Connecting to {_serverAddress}:{_dataPort} (attempt {_totalConnectionAttempts}, consecutive attempt {consecutiveAttemptCount})", this);

                    _currentConnection = new TcpClient(_serverAddress, _dataPort);

                    var stream = _currentConnection.GetStream();

                    // The server gets this frame before any other data, so it must be the first
                    // write on the new stream.
                    byte[] serialisedData = new TxFrame(_authorisationToken, _obsCommonOptions.BusMaxPayloadSize).RawData;

                    stream.Write(serialisedData, 0, serialisedData.Length);

                    Tracer.Info("Connected", typeof(ConnectionHelper));

                    return stream;
                }
                catch (Exception ex)
                {
                    Tracer.Info("Connection failed", ex, typeof(ConnectionHelper));
                    // Only the most recent failure is kept, and it is rethrown once the attempts
                    // run out.
                    exceptionInfo = ExceptionDispatchInfo.Capture(ex);
                }
            }

            if (Ending)
            {
                Tracer.Warn("Operation is ending, cannot reconnect", this);
                // Callers get null here instead of an exception when a stop was requested.
                return null;
            }

            Tracer.Error($"Too many failed connection attempts to {_serverAddress}:{_dataPort} (attempt {_totalConnectionAttempts}, consecutive attempt {consecutiveAttemptCount})", this);

            // Rethrows the last failure with its original stack trace.
            exceptionInfo?.Throw();

            // Reached when no attempt ran in this call, for example when the total limit was
            // already used up.
            throw new TimeoutException("Deadline expired");
        }

        public void Dispose()
        {
            if (_currentConnection != null)
            {
                Tracer.Info("Closing connection", this);

                _currentConnection.Dispose();
                _currentConnection = null;

                Tracer.Info("Connection closed", this);
            }
        }
    }
}
