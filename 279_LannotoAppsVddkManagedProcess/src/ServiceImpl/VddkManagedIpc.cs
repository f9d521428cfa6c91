/*
 * Exposes an IVddkManaged instance as a WCF service. Each operation stamps the activity time,
 * forwards its arguments, and wraps either the outcome or any exception in a ServiceReturn built
 * by Response.Map, so callers never see an exception. An Rx timer set up in the constructor checks
 * that time every 15 minutes after a 15-minute delay. If the instance has been idle for over an
 * hour, or Terminate is called, the timer is stopped and closeWaitEvent is set, which releases
 * anything waiting on it.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware.Ipc;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Mappers.Service;

namespace Lannoto.Apps.VddkManagedProcess.ServiceImpl
{
    /// <summary>
    /// With a single instance context, every client call shares this one object, so tempBuffer,
    /// lastActivityTime and the timer are shared across all calls.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class VddkManagedIpc : IVddkManagedIpc
    {
        /// <summary>
        /// The first stale check runs this long after construction, and later checks run every
        /// TimeTick. With the one-hour limit, an idle instance is shut down at the first tick that
        /// falls more than an hour after the last call, at most about 75 minutes after it.
        /// </summary>
        private static readonly TimeSpan StartTimerAfter = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan TimeTick = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan MaxStaleActivity = TimeSpan.FromHours(1);

        /// <summary>
        /// Set while ProcessingTimer runs, so that a tick arriving during an earlier one returns at
        /// once.
        /// </summary>
        private bool timerProcessing;
        private IDisposable timer;

        /// <summary>
        /// A reusable 16 MiB buffer for Read. At 512 bytes a sector it holds 16*1024*1024/512 =
        /// 32768 sectors. For a larger request, Buffer.BlockCopy throws at the latest, and Read
        /// returns CommonException.
        /// </summary>
        private readonly byte[] tempBuffer = new byte[16 * 1024 * 1024];
        /// <summary>
        /// UTC time of the last call, or of construction if no call has arrived yet.
        /// ProcessingTimer compares it against MaxStaleActivity.
        /// </summary>
        private DateTime lastActivityTime;

        private readonly IVddkManaged vddkManaged;
        private readonly ManualResetEvent closeWaitEvent;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// All three dependencies are required. The idle timer starts here, so an instance that is
        /// never called still signals closeWaitEvent after the idle period.
        /// </summary>
        public VddkManagedIpc(IVddkManaged vddkManaged, ManualResetEvent closeWaitEvent, ILogProvider logProvider)
        {
            if (vddkManaged == null)
            {
                throw new ArgumentNullException(nameof(vddkManaged));
            }

            if (closeWaitEvent == null)
            {
                throw new ArgumentNullException(nameof(closeWaitEvent));
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            this.vddkManaged = vddkManaged;
            this.closeWaitEvent = closeWaitEvent;
            this.logProvider = logProvider;

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), ">>Starting");

            this.InitialiseActivityTimer();

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), ">>Started");
        }

        /// <summary>
        /// A keep-alive that only refreshes the activity time, so a client can hold the instance
        /// open between real operations.
        /// </summary>
        public ServiceReturn Ping()
        {
            SetLastActivityTime();

            return Response.Map(ServiceReturnResult.Ok);
        }

        /// <summary>
        /// The result is Ok whenever the call does not throw, even if vixErrorCode is nonzero.
        /// Callers must therefore check VixErrorCode alongside ConnectionId.
        /// </summary>
        public ServiceReturn<VddkConnectReturn> Connect(string serveraddress, string username, string password, string snapshotMoref, string vmMoref, bool isVCenter, bool readOnly = true, string sslThumbprint = null, string[] transportModes = null, uint port = 0)
        {
            try
            {
                SetLastActivityTime();

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ">>Connect");
                var connectionId = this.vddkManaged.Connect(serveraddress, username, password, snapshotMoref, vmMoref, isVCenter, out ulong vixErrorCode, readOnly, sslThumbprint, transportModes, port);
                var retData = new VddkConnectReturn
                {
                    ConnectionId = connectionId,
                    VixErrorCode = vixErrorCode
                };
                var result = Response.Map<VddkConnectReturn>(ServiceReturnResult.Ok);
                result.ReturnData = retData;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "<<Connect");
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return Response.Map<VddkConnectReturn>(ServiceReturnResult.CommonException, ex);
            }
        }

        /// <summary>
        /// ReturnData carries the VIX error code from Open, not a handle. Later calls refer to the
        /// disk through connectionId.
        /// </summary>
        public ServiceReturn<ulong> Open(byte connectionId, string vmdkPath, bool readOnly = true)
        {
            try
            {
                SetLastActivityTime();

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ">>Open");
                this.vddkManaged.Open(connectionId, vmdkPath, out ulong vixErrorCode, readOnly);
                var result = Response.Map<ulong>(ServiceReturnResult.Ok);
                result.ReturnData = vixErrorCode;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "<<Open");
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return Response.Map<ulong>(ServiceReturnResult.CommonException, ex);
            }
        }

        /// <summary>
        /// As with Open, an Ok result only means no exception was thrown, and ReturnData holds the
        /// VIX error code.
        /// </summary>
        public ServiceReturn<ulong> Close(byte connectionId)
        {
            try
            {
                SetLastActivityTime();

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ">>Close");
                this.vddkManaged.Close(connectionId, out ulong vixErrorCode);
                var result = Response.Map<ulong>(ServiceReturnResult.Ok);
                result.ReturnData = vixErrorCode;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "<<Close");
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return Response.Map<ulong>(ServiceReturnResult.CommonException, ex);
            }
        }

        public ServiceReturn<VddkReadReturn> Read(byte connectionId, ulong startsector, ulong numSectors)
        {
            try
            {
                SetLastActivityTime();

                // The read fills the shared tempBuffer first. The size is checked only afterwards,
                // when the bytes are copied out.
                this.vddkManaged.Read(connectionId, startsector, numSectors, tempBuffer, out ulong vixErrorCode);
                // The whole expression is checked, so an overflowing multiply or a byte count
                // above int.MaxValue throws OverflowException. For example, 8 sectors give 4096
                // bytes, while 4194304 sectors give 2^31 bytes and throw.
                var numBytes = checked((int)(numSectors * 512));
                // Copying into a fresh array keeps the returned data independent of tempBuffer,
                // which the next Read overwrites.
                var readData = new byte[numBytes];
                Buffer.BlockCopy(tempBuffer, 0, readData, 0, numBytes);

                var retData = new VddkReadReturn
                {
                    ReadData = readData,
                    VixErrorCode = vixErrorCode
                };
               
                var result = Response.Map<VddkReadReturn>(ServiceReturnResult.Ok);
                result.ReturnData = retData;
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return Response.Map<VddkReadReturn>(ServiceReturnResult.CommonException, ex);
            }
        }

        /// <summary>
        /// The caller's buffer is passed straight to vddkManaged.Write. This method checks neither
        /// its length nor lengthSectors.
        /// </summary>
        public ServiceReturn<ulong> Write(byte connectionId, ulong offsetSector, ulong lengthSectors, byte[] buffer)
        {
            try
            {
                SetLastActivityTime();

                this.vddkManaged.Write(connectionId, offsetSector, lengthSectors, buffer, out ulong vixErrorCode);
                var result = Response.Map<ulong>(ServiceReturnResult.Ok);
                result.ReturnData = vixErrorCode;
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return Response.Map<ulong>(ServiceReturnResult.CommonException, ex);
            }
        }

        /// <summary>
        /// Returns the transport mode string reported for the connection, wrapped in an Ok result.
        /// </summary>
        public ServiceReturn<string> CurrentTransportMode(byte connectionId)
        {
            try
            {
                SetLastActivityTime();

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ">>CurrentTransportMode");

                var transportMode = this.vddkManaged.CurrentTransportMode(connectionId);

                var result = Response.Map<string>(ServiceReturnResult.Ok);
                result.ReturnData = transportMode;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "<<CurrentTransportMode");
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return Response.Map<string>(ServiceReturnResult.CommonException, ex);
            }
        }

        /// <summary>
        /// ReturnData holds the VIX error code from Disconnect. The timer keeps running, so the
        /// process stays up until Terminate or idle expiry.
        /// </summary>
        public ServiceReturn<ulong> Disconnect(byte connectionId)
        {
            try
            {
                SetLastActivityTime();

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ">>Disconnect");

                this.vddkManaged.Disconnect(connectionId, out ulong vixErrorCode);

                var result = Response.Map<ulong>(ServiceReturnResult.Ok);
                result.ReturnData = vixErrorCode;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "<<Disconnect");
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return Response.Map<ulong>(ServiceReturnResult.CommonException, ex);
            }
        }

        /// <summary>
        /// ReturnData is left at its default of 0. Only the result code shows whether Dispose
        /// succeeded.
        /// </summary>
        public ServiceReturn<ulong> Terminate()
        {
            try
            {
                SetLastActivityTime();

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ">>Terminate");
                this.vddkManaged.Dispose();
                var result = Response.Map<ulong>(ServiceReturnResult.Ok);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "<<Terminate");
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return Response.Map<ulong>(ServiceReturnResult.CommonException, ex);
            }
            finally
            {
                // Runs in finally, so the timer is stopped and closeWaitEvent is set even when
                // Dispose throws.
                SafeStopTimer();
                this.closeWaitEvent.Set();
            }
        }

        #region Timer
        private void InitialiseActivityTimer()
        {
            // Stamping the time before subscribing makes the first idle measurement start from
            // construction.
            SetLastActivityTime();

            // The null check keeps a second call from adding another subscription.
            if (this.timer == null)
            {
                // Observable.Timer with a due time and a period fires first after StartTimerAfter
                // and then every TimeTick. ProcessingTimer therefore runs on a scheduler thread,
                // not on a service call thread.
                this.timer = Observable.Timer(StartTimerAfter, TimeTick).Subscribe(ProcessingTimer);
            }
        }

        private void SetLastActivityTime()
        {
            this.lastActivityTime = DateTime.UtcNow;
        }

        /// <summary>
        /// The tick count is not used. Only the elapsed time since lastActivityTime decides what
        /// happens.
        /// </summary>
        private void ProcessingTimer(long count)
        {
            //Prevent reprocessing - though very unlikely the processing would
            //take long enough that another "tick" comes in before it's complete

            if (this.timerProcessing)
            {
                return;
            }

            this.timerProcessing = true;

            try
            {
                // The comparison is strict, so an idle time of exactly one hour does not trigger
                // shutdown.
                if (DateTime.UtcNow - this.lastActivityTime > VddkManagedIpc.MaxStaleActivity)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Stale activity since {this.lastActivityTime}");
                    // The subscription is disposed from inside its own callback, which ends
                    // further ticks. The finally block still clears timerProcessing on this path.
                    this.SafeStopTimer();
                    this.closeWaitEvent.Set();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so one failed check does not stop the
                // later ticks.
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "ProcessingTimer", ex);
            }
            finally
            {
                this.timerProcessing = false;
            }
        }

        /// <summary>
        /// Both Terminate and ProcessingTimer call this, in either order. Because the field is set
        /// to null and disposal uses ?., a second call disposes nothing.
        /// </summary>
        private void SafeStopTimer()
        {
            try
            {
                this.timer?.Dispose();
                this.timer = null;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Exception during dispose", ex);
            }
            finally
            {
                // Logged in every case, including when the timer was already stopped or its
                // disposal threw.
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Observable timer stopped");
            }
        }
        #endregion
    }
}
