/*
 * Wraps the SDK socket client to track the connection status to the management service and to
 * retry after a drop. The constructor subscribes to the SDK connect and disconnect events, creates
 * a stopped timer and installs the state-change callback; every status change ends in
 * OnStateUpdate, which logs the state and raises UpdateCmcState. Connect skips the call when not
 * registered or already connected, authenticates, then asks the SDK to connect. A disconnect while
 * registered, or a failed first connect, arms a one-shot timer with a random delay of 1 to 59
 * minutes, whose callback retries until a connect succeeds or registration is lost. The first
 * OnConnect also reports a pending installation status read from the upgrade status file.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Cloud.Sockets;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.PhysicalBackup.Providers.CmcClient.Common;
using Activity = WelleRix.Contracts.Dto.Activity;
using Mapper = Lannoto.PhysicalBackup.Providers.CmcClient.Mappers.JobProgressMapper;
using WelleRix.Sdk.Contracts.Enums.Results;
using Lannoto.PhysicalBackup.Common;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Sockets
{
    public class SocketClient : BaseApi, ISocketClient
    {
        #region Fields
        /// <summary>
        /// One-shot timer: SetTimer starts it with an infinite period, and stopping it means
        /// setting both due time and period to Infinite.
        /// </summary>
        private readonly Timer timer;
        /// <summary>
        /// Static, so every instance reads and changes the same state object, which the constructor
        /// takes from CmcClientProvider.LatestCmcConnectionStateUpdate.
        /// </summary>
        protected static CmcConnectionState CmcConnectedState;
        /// <summary>
        /// Per instance and separate from CmcClientProvider.FirstTimeConnect: this flag limits the
        /// upgrade status report to the first OnConnect, while the provider flag controls retry
        /// scheduling in Connect.
        /// </summary>
        private bool firstTimeConnect = true;
        #endregion

        #region Ctors
        internal SocketClient(
            ITraceSource logProvider,
            IPhysicalServerSdkProvider physicalServerSdkProvider,
            EventHandler<CmcConnectionState> updateCmcState)
            : base(logProvider, physicalServerSdkProvider)
        {
            this.physicalServerSdkProvider.SocketClient.OnConnect += SocketClient_OnConnect;
            this.physicalServerSdkProvider.SocketClient.OnDisconnect += SocketClient_OnDisconnect;

            this.timer = new Timer(On_AttemptReconnect);
            this.timer.Change(Timeout.Infinite, Timeout.Infinite);

            // Assigning to the static event replaces whatever handler an earlier instance
            // installed rather than adding another.
            UpdateCmcState = updateCmcState;

            CmcConnectedState = CmcClientProvider.LatestCmcConnectionStateUpdate;
            // Publishes the starting state so the listener sees it before any socket event
            // arrives.
            OnStateUpdate();
        }

        protected static event EventHandler<CmcConnectionState> UpdateCmcState;
        #endregion

        #region Methods
        /// <summary>
        /// Raised by the SDK after a connection is established; Connect itself never sets
        /// Connected, this handler does.
        /// </summary>
        public void SocketClient_OnConnect()
        {
            this.logger.Info("OnConnect event received");
            CmcConnectedState.CmcConnectionStatus = CmcConnectionStatus.Connected;

            if (this.firstTimeConnect)
            {
                this.logger.Info("First time connected sending update to CMC");
                this.SendUpgradeStatus();
                this.firstTimeConnect = false;
            }

            // Cancels any pending retry and resets the next-attempt time to the default DateTime
            // value.
            this.timer.Change(Timeout.Infinite, Timeout.Infinite);
            CmcConnectedState.NextAttemptedReConnect = new DateTime();

            OnStateUpdate();
        }

        public void SocketClient_OnDisconnect()
        {
            this.logger.Info("OnDisconnect event received");

            // NotRegistered also makes every later Connect call return false at once, so nothing
            // retries until the status is changed elsewhere.
            if (this.IsRegistered() && !CmcClientProvider.IsUnRegistering)
            {
                CmcConnectedState.CmcConnectionStatus = CmcConnectionStatus.Reconnecting;
                this.SetTimer();
            }
            else
            {
                CmcConnectedState.CmcConnectionStatus = CmcConnectionStatus.NotRegistered;
            }

            OnStateUpdate();
        }

        public Task<bool> ConnectAsync()
        {
            // Runs Connect as a new task, and the task's result is Connect's return value.
            return new TaskFactory<bool>().StartNew(() => Connect());
        }

        public bool Disconnect()
        {
            // Ends up true only when the SDK reports Success for the disconnect; an exception is
            // logged and leaves it false.
            bool connected = false;

            this.logger.Info("Attempting to disconnect from socket");

            try
            {
                var socketRequestDisconnectOutCome = this.physicalServerSdkProvider.SocketClient.Disconnect();

                if (socketRequestDisconnectOutCome.Outcome == Outcome.Success)
                {
                    connected = true;
                    this.logger.Info("Socket disconnection successful");
                }
                else
                {
                    this.logger.Info("Socket disconnection failed");
                }
            }
            catch (System.Exception e)
            {
                this.logger.Error("Disconnect", (object)e);
            }

            return connected;
        }

        private bool Connect()
        {
            bool connected = false;

            this.logger.Info("Attempting to connect to socket");

            if (CmcConnectedState.CmcConnectionStatus == CmcConnectionStatus.NotRegistered)
            {
                this.logger.Info("Skipped connect call as not registered");
                return false;                
            }

            // Returns true without contacting the SDK; On_AttemptReconnect relies on this to stop
            // its timer.
            if (CmcConnectedState.CmcConnectionStatus == CmcConnectionStatus.Connected)
            {
                this.logger.Info("Skipped connect call as already connected");
                return true;
            }

            try
            {
                // An exception from Authenticate or from the SDK call is caught below, and the
                // method then returns false.
                this.Authenticate();

                var socketRequestConnectOutCome = this.physicalServerSdkProvider.SocketClient.Connect();

                if (socketRequestConnectOutCome.Outcome == Outcome.Success)
                {
                    connected = true;
                    this.logger.Info("Socket connection successful");
                }
                else
                {
                    // Only the first connect attempt schedules a retry here. Timer-driven attempts
                    // are rescheduled by On_AttemptReconnect, and later failures through
                    // ConnectAsync schedule nothing.
                    if (CmcClientProvider.FirstTimeConnect)
                    {
                        this.logger.Info("Entering edge case where connection failed for first connect");

                        CmcConnectedState.CmcConnectionStatus = CmcConnectionStatus.Reconnecting;
                        this.logger.Info("Set Connection status to Reconnecting");

                        SetTimer();
                        this.logger.Info("Fired reconnect timer.");

                        OnStateUpdate();
                        this.logger.Info("Fired on state update event");
                    }

                    this.logger.Info("Socket connection failed");
                }

                // Cleared after the first attempt whether it succeeded or failed; when that
                // attempt throws, the catch skips this step and the flag stays true.
                if(CmcClientProvider.FirstTimeConnect)
                {
                    lock (CmcClientProvider.FirstTimeConnectLock)
                    {
                        CmcClientProvider.FirstTimeConnect = false;
                    }

                    this.logger.Info("Set the first time connect to false");
                }
            }
            catch (System.Exception e)
            {
                this.logger.Error("SocketConnect", e);
            }

            return connected; 
        }

        /// <summary>
        /// Maps each progress item and then sends one broadcast for the whole batch; an empty
        /// collection still sends an empty list.
        /// </summary>
        public void BroadcastActivity(ICollection<JobProgress> jobProgressList)
        {
            List<Activity.ActivityContainer> activityContainers = new List<Activity.ActivityContainer>();
            foreach (var jobProgress in jobProgressList)
            {
                activityContainers.Add(Mapper.ToActivityContainer(jobProgress));
            }

            this.physicalServerSdkProvider.SocketClient.BroadcastActivity(activityContainers);
        }

        /// <summary>
        /// Timer callback, run on a timer thread rather than the caller's. Authenticate runs here
        /// and again inside Connect. An exception is only logged, and then no further retry is
        /// scheduled.
        /// </summary>
        private void On_AttemptReconnect(Object stateInfo)
        {
            this.logger.Info("Attempting to reconnect");

            try
            {
                if (this.IsRegistered())
                {
                    CmcConnectedState.LastAttemptedReConnect = System.DateTime.Now;

                    this.logger.Info($"Updated last attempted reconnect to: {CmcConnectedState.LastAttemptedReConnect}");

                    this.Authenticate();

                    var isConnected = this.Connect();

                    // True also when the status is already Connected, for example because
                    // OnConnect arrived first, so the timer stops either way.
                    if(isConnected)
                    {
                        this.timer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    else
                    {
                        this.SetTimer();
                    }
                }
                else
                {
                    // Once registration is gone, retries stop for good until something calls
                    // SetTimer again.
                    this.timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            catch (System.Exception e)
            {
                this.logger.Error("Error thrown in On_AttemptReconnect", e);
            }
        }

        private void SetTimer()
        {
            // Random.Next(1, 60) gives whole minutes from 1 to 59; for example 7 gives a due time
            // of 420000 ms, and the infinite period makes the timer fire once.
            var timeSpan = TimeSpan.FromMinutes(new Random().Next(1, 60));

            this.timer.Change((int)timeSpan.TotalMilliseconds, Timeout.Infinite);

            // The next-attempt time is written through
            // CmcClientProvider.LatestCmcConnectionStateUpdate, while the log line below reads
            // CmcConnectedState.
            CmcClientProvider.LatestCmcConnectionStateUpdate.NextAttemptedReConnect = System.DateTime.Now.Add(timeSpan);

            this.logger.Info($"Set attempted retry to fire at {CmcConnectedState.NextAttemptedReConnect}");
        }

        private void OnStateUpdate()
        {
            this.logger.Info("OnStateUpdate");

            this.logger.Info($"LastAttemptedReConnect: {CmcConnectedState.LastAttemptedReConnect}");
            this.logger.Info($"NextAttemptedReConnect: {CmcConnectedState.NextAttemptedReConnect}");
            this.logger.Info($"CmcConnectionStatus: {CmcConnectedState.CmcConnectionStatus.ToString()}");

            // The null-conditional call lets this run safely when no handler was supplied.
            UpdateCmcState?.Invoke(this, CmcConnectedState);
        }

        private void SendUpgradeStatus()
        {
            string path = PhysicalBackup.Common.Paths.GetUpgradeStatusFilePath();
            if (Utilities.FileExists(path))
            {
                this.logger.Info("Upgrade status file found");

                // Installed is reported when the file is empty; otherwise the file must hold an
                // integer, which is cast to the enum without checking that it names a defined
                // member.
                InstallationStatus status = InstallationStatus.Installed;
                try
                {
                    var content = Utilities.ReadFileContents(path);
                    if (!string.IsNullOrEmpty(content))
                    {
                        this.logger.Info("Setting Installation status");
                        // Text that is not an integer makes int.Parse throw, so the catch logs it
                        // and no status is sent.
                        status = (InstallationStatus)int.Parse(content);
                    }
                    this.logger.Info("Making installation status call with status " + status.ToString());
                    this.physicalServerSdkProvider.Infrastructure.UpdateInstallationStatus(status);
                }
                catch (Exception e)
                {
                    this.logger.Error("Error whilst sending installation update",e);
                }
                finally
                {
                    // The file is deleted whether the report succeeded or failed, so a status is
                    // reported at most once.
                    Utilities.DeleteFile(path);
                }
            }
        }
        #endregion
    }
}
