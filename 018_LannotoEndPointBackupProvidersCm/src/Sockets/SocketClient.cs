/*
 * Keeps the endpoint's socket link to the CMC open and reports its state. SocketClient listens to
 * the SDK socket's connect and disconnect events, updates a shared CmcConnectionState, and raises
 * UpdateCmcState through OnStateUpdate after most changes. An unexpected disconnect while
 * registered arms a one-shot timer with a random delay, and its callback authenticates and calls
 * Connect, rescheduling itself on failure. Disconnect sets forceDisconnect so the next disconnect
 * event skips reconnecting until ConnectAsync clears it. On this instance's first connect, a
 * pending upgrade status file is reported and deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.Activity.Endpoint;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Sockets;
using Lannoto.EndPointBackup.Providers.CmcClient.Common;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Sockets
{
    public class SocketClient : BaseApi, ISocketClient
    {
        /// <summary>
        /// One-shot reconnect timer; SetTimer arms it for a single firing and every other path
        /// disarms it with Timeout.Infinite.
        /// </summary>
        private readonly System.Threading.Timer timer;
        private bool forceDisconnect;
        /// <summary>
        /// Static, so every SocketClient instance reads and writes the same state object, which the
        /// constructor takes from CmcClientProvider.CmcConnectionStateUpdate.
        /// </summary>
        protected static CmcConnectionState CmcConnectedState;
        /// <summary>
        /// Per-instance flag, separate from CmcClientProvider.FirstTimeConnect; it gates only
        /// SendUpgradeStatus.
        /// </summary>
        private bool firstTimeConnect = true;

        internal SocketClient(ITraceSource logProvider, IEndpointSdkProvider endpointSdkProvider, EventHandler<CmcConnectionState> updateCmcState) : base(logProvider, endpointSdkProvider)
        {
            this.endpointSdkProvider.SocketClient.OnConnect += SocketClient_OnConnect;
            this.endpointSdkProvider.SocketClient.OnDisconnect += SocketClient_OnDisconnect;
            timer = new Timer(On_AttemptReconnect);
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            UpdateCmcState = updateCmcState;
            CmcConnectedState = CmcClientProvider.CmcConnectionStateUpdate;
            // Publishes the starting state to the handler straight away, before any socket event
            // arrives.
            OnStateUpdate();
        }

        /// <summary>
        /// Static field-like event; the constructor's plain assignment replaces any earlier
        /// handler, so the last constructed instance's handler is the one invoked.
        /// </summary>
        protected static event EventHandler<CmcConnectionState> UpdateCmcState;

        public void SocketClient_OnConnect()
        {
            logger.Info("OnConnect event received", this);

            CmcConnectedState.CmcConnectionStatus = CmcConnectionStatus.Connected;

            // The upgrade status is sent only once per instance, on the first successful connect
            // event.
            if (firstTimeConnect)
            {
                logger.Info("First time connected sending update to CMC", this);
                SendUpgradeStatus();
                firstTimeConnect = false;
            }

            // Being connected makes any pending retry moot, so the timer is disarmed and the
            // scheduled time cleared.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            CmcConnectedState.NextAttemptedReConnect = default(DateTime);
            OnStateUpdate();
        }

        public void SocketClient_OnDisconnect()
        {
            logger.Info("OnDisconnect event received", this);
            // After Disconnect, the status becomes ReConnecting but no timer is armed and no state
            // event is raised.
            if (forceDisconnect)
            {
                logger.Info("Skipping reconnect because of forced disconnect", this);
                CmcConnectedState.CmcConnectionStatus = CmcConnectionStatus.ReConnecting;
                return;
            }

            // Retrying only while registered and not unregistering; NotRegistered later makes
            // Connect return false without trying.
            if (IsRegistered() && !CmcClientProvider.IsUnRegistering)
            {
                CmcConnectedState.CmcConnectionStatus = CmcConnectionStatus.ReConnecting;
                SetTimer();
            }
            else
            {
                CmcConnectedState.CmcConnectionStatus = CmcConnectionStatus.NotRegistered;
            }

            OnStateUpdate();
        }

        public Task<bool> ConnectAsync()
        {
            // Clearing the flag first means later drops are retried again.
            forceDisconnect = false;

            // Connect runs on a thread pool task, so the caller awaits the SDK call instead of
            // blocking on it.
            return new TaskFactory<bool>().StartNew(() =>
            {
                return Connect();
            });
        }

        public bool Disconnect()
        {
            var outcome = false;
            forceDisconnect = true;
            // Disarming before the SDK call stops an already scheduled On_AttemptReconnect from
            // reconnecting straight after.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            CmcConnectedState.NextAttemptedReConnect = default(DateTime);

            logger.Info("Attempting to disconnect from socket", this);
            try
            {
                // A failed outcome or an exception both leave the result false; exceptions are
                // only logged.
                if (endpointSdkProvider.SocketClient.Disconnect().Outcome == Outcome.Success)
                {
                    outcome = true;
                    logger.Info("Socket disconnection successful", this);
                }
                else
                {
                    logger.Info("Socket disconnection failed", this);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Disconnect", ex, this);
            }

            return outcome;
        }

        private bool Connect()
        {
            var outcome = false;

            logger.Info("Attempting to connect to socket", this);

            // Checks cached state only: NotRegistered returns false and Connected returns true,
            // both without touching the socket.
            if (CmcConnectedState.CmcConnectionStatus == CmcConnectionStatus.NotRegistered)
            {
                logger.Info("Skipped connect call as not registered", this);
                return false;
            }

            if (CmcConnectedState.CmcConnectionStatus == CmcConnectionStatus.Connected)
            {
                logger.Info("Skipped connect call as already connected", this);
                return true;
            }

            try
            {
                CmcSettings cmcSettings = CmcClientProvider.UiFunctions.GetCmcSettings();
                bool cmcDbUpdate = false;
                // One-time setup: the public key and time zone are sent once, and the settings are
                // saved only when one of the flags changed.
                if (!cmcSettings.PublicKeySet)
                {
                    CmcClientProvider.GetInstance().Access.SetPublicKey(ref cmcSettings);
                    cmcSettings.PublicKeySet = true;
                    cmcDbUpdate = true;
                }

                if (!cmcSettings.TimeZoneSet)
                {
                    CmcClientProvider.GetInstance().Access.SetTimeZone();
                    cmcSettings.TimeZoneSet = true;
                    cmcDbUpdate = true;
                }

                if (cmcDbUpdate)
                {
                    ConfigProvider.GetInstance().UpdateCmcSettings(cmcSettings);
                }

                // Authenticate runs before every SDK connect attempt, including those coming from
                // the reconnect timer.
                Authenticate();
                if (endpointSdkProvider.SocketClient.Connect().Outcome == Outcome.Success)
                {
                    outcome = true;
                    logger.Info("Socket connection successful", this);
                }
                else
                {
                    
                    // This handles the edge case where we attempt a connection but fail because the cmc is offline.
                    if (CmcClientProvider.FirstTimeConnect)
                    {
                        logger.Info("Entering edge case where connection failed for first connect", this);
                        CmcConnectedState.CmcConnectionStatus = CmcConnectionStatus.ReConnecting;
                        logger.Info("Set Connection status to Reconnecting", this);
                        // Later failures are retried by On_AttemptReconnect arming the timer; this
                        // branch arms it for a failed first attempt made through ConnectAsync.
                        SetTimer();
                        logger.Info("Fired reconnect timer.", this);
                        OnStateUpdate();
                        logger.Info("Fired on state update event", this);
                    }
                    logger.Info("Socket connection failed", this);
                }

                // Cleared after the first attempt whatever its outcome, so the edge case above
                // runs at most once; the lock serialises the write.
                if (CmcClientProvider.FirstTimeConnect)
                {
                    lock (CmcClientProvider.FirstTimeConnectLock) { CmcClientProvider.FirstTimeConnect = false; }
                    logger.Info("Set the first time connect to false", this);
                }
            }
            catch (Exception ex)
            {
                // If an exception is thrown before the flag is cleared, FirstTimeConnect stays
                // true for the next call.
                logger.Error("SocketConnect", ex, this);
            }

            return outcome;
        }

        public void BroadcastActivity(ICollection<EndpointActivity> endpointActivityList)
        {
            // The collection is copied into a List before being handed to the SDK.
            endpointSdkProvider.SocketClient.BroadcastActivity(endpointActivityList.ToList());

        }

        /// <summary>
        /// Timer callback, run on a thread pool thread; exceptions are caught so they do not escape
        /// the timer.
        /// </summary>
        private void On_AttemptReconnect(object stateInfo)
        {
            logger.Info("Attempting to reconnect", this);
            try
            {
                if (IsRegistered())
                {
                    CmcConnectedState.LastAttemptedReConnect = DateTime.Now;
                    logger.Info($"Updated last attempted reconnect to: {CmcConnectedState.LastAttemptedReConnect}", this);

                    Authenticate();

                    // Connect also returns true when the state is already Connected; any false
                    // result schedules another random delay.
                    if (Connect())
                    {
                        timer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    else
                    {
                        SetTimer();
                    }
                }
                else
                {
                    // Not registered: retries stop until an event arms the timer again.
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error thrown in On_AttemptReconnect", ex, this);
            }
        }

        private void SetTimer()
        {
            // Random.Next(1, 60) yields 1 to 59 minutes; for example 30 gives 1,800,000 ms for the
            // single due time.
            TimeSpan timeToReconnect = TimeSpan.FromMinutes(new Random().Next(1, 60));
            timer.Change((int)timeToReconnect.TotalMilliseconds, Timeout.Infinite);
            // Records when the retry is due so OnStateUpdate can log and publish it.
            CmcClientProvider.CmcConnectionStateUpdate.NextAttemptedReConnect = DateTime.Now.Add(timeToReconnect);
            logger.Info($"Set attempted retry to fire at {CmcConnectedState.NextAttemptedReConnect}", this);
        }

        private void OnStateUpdate()
        {
            logger.Info("OnStateUpdate", this);
            logger.Info($"LastAttemptedReConnect: {CmcConnectedState.LastAttemptedReConnect}", this);
            logger.Info($"NextAttemptedReConnect: {CmcConnectedState.NextAttemptedReConnect}", this);
            logger.Info($"CmcConnectionStatus: {CmcConnectedState.CmcConnectionStatus}", this);
            // The null-conditional call makes this a no-op when no handler is attached.
            UpdateCmcState?.Invoke(this, CmcConnectedState);
        }

        private void SendUpgradeStatus()
        {
          
            var path = Paths.GetUpgradeStatusFilePath();
            if (Utilities.FileExists(path))
            {
                logger.Info("Upgrade status file found", this);
                InstallationStatus status = InstallationStatus.None;
                try
                {
                    var contents = Utilities.ReadFileContents(path);
                    if (!string.IsNullOrEmpty(contents))
                    {
                        logger.Info("Setting Installation status", this);
                        // The file holds the enum's integer value; empty contents leave None, and
                        // non-numeric text throws, is caught and logged.
                        status = (InstallationStatus)int.Parse(contents);
                    }

                    logger.Info($"Making installation status call with status {status}", this);
                    endpointSdkProvider.Infrastructure.UpdateInstallationStatus(status);
                }
                catch (Exception ex)
                {
                    logger.Error("Error whilst sending installation update", ex, this);
                }
                finally
                {
                    // Deleted in finally, so the status is reported at most once even if parsing
                    // or the SDK call fails.
                    Utilities.DeleteFile(path);
                }
            }
        }
    }
}
