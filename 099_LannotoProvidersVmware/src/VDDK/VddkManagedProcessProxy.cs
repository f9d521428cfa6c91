/*
 * Implements IVddkManaged by running the VDDK work in a separate child executable and calling it
 * over IPC through a proxy helper. Connect starts a child, or reuses the one this instance already
 * started, and waits until the child answers Ping. It then forwards the connect, and the
 * connection ID it returns is what Open, Read, Write, CurrentTransportMode, Close and Disconnect
 * pass on to the child. Most calls, but not Read and Write, take a static lock shared by all
 * instances. Dispose asks the child to terminate, then waits for it to exit or kills it. A
 * machine-wide count of known child processes caps how many may be started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Data.Vmware.Ipc;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Vmware;

namespace Lannoto.Providers.Vmware.Vddk
{
    /// <summary>
    /// Each instance owns at most one child process at a time, tracked by the process object, its
    /// name and its ID fields.
    /// </summary>
    public class VddkManagedProcessProxy : IVddkManaged
    {
        /// <summary>
        /// Placeholders {0} to {6} are filled in StartProcess in this order: endpoint identifier,
        /// this process's ID, VDDK log file name, process log file name, VDDK major, VDDK minor and
        /// service node. The quotes keep values that contain spaces as single arguments.
        /// </summary>
        const string VddkManagedArguments = "--endpointidentifier=\"{0}\" --processid={1} --vddklogfilename=\"{2}\" --logfilename=\"{3}\" --vddkmajor={4} --vddkminor={5} --node={6}";
        /// <summary>
        /// Lower bound of the process cap. The effective cap is the larger of this and
        /// HostMaxConcurrency: for example, 8 gives 12 and 20 gives 20.
        /// </summary>
        const int MaxVddkProcesses = 12;

        readonly VmwareManagedProcessData processData;
        readonly string endPointIdentifer;
        readonly IProxyHelper<IVddkManagedIpc> vddkManagedClientProxyHelper;
        readonly IConnectionManager connectionManager;
        readonly ILogProvider logProvider;
        /// <summary>
        /// Total time WaitUntilProcessIpcStarted keeps pinging a new child. The initial 2-second
        /// sleep counts toward it.
        /// </summary>
        readonly static TimeSpan ProcessStartTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Interval between "not yet" log lines while waiting for the first successful ping.
        /// </summary>
        readonly static TimeSpan ProcessStartLogTimeSpan = TimeSpan.FromMinutes(1);
        /// <summary>
        /// How long Dispose waits for the child to exit after Terminate before killing it.
        /// </summary>
        readonly static TimeSpan ProcessStopTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// How long each locked method waits for SyncObject before it throws TimeoutException.
        /// </summary>
        readonly static TimeSpan LockTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// The names are kept without ".exe" because Process.GetProcessesByName matches names
        /// without the extension. They must stay in step with the names built in GetProcessName.
        /// </summary>
        readonly static string[] KnownProcessNames = { Path.GetFileNameWithoutExtension(string.Format("VddkManagedProcess-{0}.exe", "N1")),
                                                        Path.GetFileNameWithoutExtension(string.Format("VddkManagedProcess-{0}.exe", "N2")),
                                                        Path.GetFileNameWithoutExtension(string.Format("VddkManagedProcess-{0}.exe", "OBS")) };

        Process vddkManagedProcess;
        string vddkManagedProcessName;
        /// <summary>
        /// Zero means this instance has not started a child yet, and ProcessAlreadyRunning treats
        /// that as not running. The value is not reset when the child exits.
        /// </summary>
        int vddkManagedProcessId;
        /// <summary>
        /// Static, so calls through different proxy instances in the same app domain wait on one
        /// another, not only calls through one instance.
        /// </summary>
        readonly static object SyncObject = new object();

        /// <summary>
        /// Only stores its dependencies; no child is started until the first Connect. An empty
        /// endPointIdentifer is rejected with ArgumentNullException, the same as null.
        /// </summary>
        public VddkManagedProcessProxy(VmwareManagedProcessData processData, string endPointIdentifer, IProxyHelper<IVddkManagedIpc> vddkManagedClientProxyHelper, IConnectionManager connectionManager, ILogProvider logProvider)
        {
            if (processData == null)
            {
                throw new ArgumentNullException("processData");
            }
            if (string.IsNullOrEmpty(endPointIdentifer))
            {
                throw new ArgumentNullException("endPointIdentifer");
            }
            if (vddkManagedClientProxyHelper == null)
            {
                throw new ArgumentNullException("vddkManagedClientProxyHelper");
            }
            if (connectionManager == null)
            {
                throw new ArgumentNullException("connectionManager");
            }
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            this.processData = processData;
            this.endPointIdentifer = endPointIdentifer;
            this.vddkManagedClientProxyHelper = vddkManagedClientProxyHelper;
            this.connectionManager = connectionManager;
            this.logProvider = logProvider;
        }

        /// <summary>
        /// Maps the service node to the executable name used as StartInfo.FileName. For Agent or
        /// any other node value it throws InvalidOperationException, so Connect fails before
        /// anything is launched.
        /// </summary>
        string GetProcessName()
        {
            switch (this.processData.ServiceNode)
            {
                case BackupAgentNodes.N1:
                    return string.Format("VddkManagedProcess-{0}.exe", "N1");

                case BackupAgentNodes.N2:
                    return  string.Format("VddkManagedProcess-{0}.exe", "N2");

                case BackupAgentNodes.Obs:
                    return  string.Format("VddkManagedProcess-{0}.exe", "OBS");

                case BackupAgentNodes.Agent:
                default:
                    throw new InvalidOperationException(string.Format("{0} is not supported", this.processData.ServiceNode));
            }
        }

        /// <summary>
        /// Counts running processes with any of the known names across the whole machine, not only
        /// children of this process, and throws NotSupportedException once the count reaches the
        /// cap. For example, with a cap of 12, 11 running processes allow a start and 12 block it.
        /// It runs under the lock held by Connect.
        /// </summary>
        void AllowedToStartNewProcess()
        {
            int runningProcesses = 0;
            int maxAllowedProcesses = Math.Max(MaxVddkProcesses, this.processData.HostMaxConcurrency);

            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Max allowed {0} running processes", maxAllowedProcesses));

            foreach (var processName in KnownProcessNames)
            {
                runningProcesses += Process.GetProcessesByName(processName).Count();
            }

            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Found {0} running processes", runningProcesses));

            if (runningProcesses >= maxAllowedProcesses)
            {
                throw new NotSupportedException(string.Format("Maximum allowed vddk managed processes count {0} exceeded", maxAllowedProcesses));
            }
        }

        /// <summary>
        /// Returns early when this instance's earlier child is still alive, so repeated Connect
        /// calls share one child. Otherwise it checks the cap, builds the arguments and launches
        /// the child. Its own process ID is passed as --processid.
        /// </summary>
        void StartProcess()
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();

            if (this.ProcessAlreadyRunning())
            {
                this.logProvider.Trace(this, methodBase, string.Format("Re-using already running vddk managed process {0}", this.vddkManagedProcessId));
                return;
            }

            this.AllowedToStartNewProcess();

            int processId = Process.GetCurrentProcess().Id;

            string processName = this.GetProcessName();

            this.logProvider.Trace(this, methodBase, "Starting " + processName);

            // processName still ends in ".exe". With node N1 and identifier "abc", for example,
            // the name becomes "VddkManagedProcess-N1.exe-Vddk-abc.log".
            string vddkLogFileName = processName + "-Vddk-" + processData.VddkLogFileNameIdentifier + ".log";

            string arguments = string.Format(VddkManagedArguments,
                                                endPointIdentifer,
                                                processId,
                                                vddkLogFileName,
                                                this.processData.ProcessLogFileName,
                                                this.processData.VddkMajor,
                                                this.processData.VddkMinor,
                                                this.processData.ServiceNode);

            this.logProvider.Trace(this, methodBase, "Using arguments " + arguments);

            // UseShellExecute must be false for CreateNoWindow to take effect. EnableRaisingEvents
            // is required for the Exited event to fire at all.
            this.vddkManagedProcess = new Process
            {
                StartInfo =
                {
                    FileName = processName,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = arguments
                },
                EnableRaisingEvents = true
            };

            // Subscribed before Start so that even a child that exits at once is logged.
            this.vddkManagedProcess.Exited += this.VddkManagedProcess_Exited;

            this.vddkManagedProcess.Start();

            // Changing PriorityClass and reading ProcessName need a started process that has not
            // exited. If either throws, the exception propagates out of Connect.
            this.vddkManagedProcess.PriorityClass = ProcessPriorityClass.BelowNormal;

            // Process.ProcessName has no extension, for example "VddkManagedProcess-N1". It is
            // used only in later log and error messages.
            this.vddkManagedProcessName = this.vddkManagedProcess.ProcessName;

            this.vddkManagedProcessId = this.vddkManagedProcess.Id;

            this.logProvider.Trace(this, methodBase, string.Format("Started {0} with process ID {1}", processName, this.vddkManagedProcessId));
        }

        /// <summary>
        /// True only when a child was started and the process with the stored ID has not exited.
        /// Process.GetProcessById throws when no process has that ID, which is caught here and
        /// reported as not running.
        /// </summary>
        bool ProcessAlreadyRunning()
        {
            if (this.vddkManagedProcessId == 0)
            {
                return false;
            }

            try
            {
                Process vddkManagedProcess = Process.GetProcessById(this.vddkManagedProcessId);

                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Process with id {0} is still running {1}", this.vddkManagedProcessId, vddkManagedProcess.HasExited));

                return !vddkManagedProcess.HasExited;
            }
            catch (Exception)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Process with id {0} is not running", this.vddkManagedProcessId));
            }

            return false;
        }

        /// <summary>
        /// Only logs. Because the stored ID is left in place, the exit is detected by
        /// ProcessAlreadyRunning on the next Connect.
        /// </summary>
        void VddkManagedProcess_Exited(object caller, EventArgs args)
        {
            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Process {0} with process ID {1} has quit", this.vddkManagedProcessName, this.vddkManagedProcessId));
        }

        /// <summary>
        /// Pings the child first after a fixed 2-second delay, then roughly once a second until a
        /// ping succeeds or the 10-minute deadline expires. A reused child usually answers on the
        /// first ping. On timeout the child is killed and TimeoutException is thrown.
        /// </summary>
        void WaitUntilProcessIpcStarted()
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();

            this.logProvider.Trace(this, methodBase, string.Format("Waiting up to {0} for process to start", ProcessStartTimeout));

            Deadline deadline = new Deadline(ProcessStartTimeout);

            Thread.Sleep(TimeSpan.FromSeconds(2));

            bool processStarted = this.TryPing();

            //section below used to log once every minute
            DateTime logTimerEndDate = DateTime.UtcNow.Add(ProcessStartLogTimeSpan);

            while (!deadline.Expired && !processStarted)
            {
                // Each time the window passes, the next one starts from now, so a line is logged
                // about once a minute while the wait lasts.
                if (DateTime.UtcNow > logTimerEndDate)
                {
                    logTimerEndDate = DateTime.UtcNow.Add(ProcessStartLogTimeSpan);
                    this.logProvider.Trace(this, methodBase, "Ping not succeeded yet");
                }

                deadline.SleepAtMost(TimeSpan.FromSeconds(1));
                processStarted = this.TryPing();
            }

            if (processStarted)
            {
                this.logProvider.Trace(this, methodBase, "Ping succeed: Process Started");
                return;
            }

            // Killed before throwing so that a child that never answered does not keep running and
            // count against the cap on the next attempt.
            this.KillProcess();

            throw new TimeoutException(string.Format("Unable to successfully start {0} within {1}", this.vddkManagedProcessName, ProcessStartTimeout));
        }

        /// <summary>
        /// Acts only on a child this instance started that has not exited yet. A failed kill, for
        /// example because the child exited in between, is logged as a warning instead of thrown,
        /// so the caller continues to its own throw or return.
        /// </summary>
        void KillProcess()
        {
            if (this.vddkManagedProcess != null && !this.vddkManagedProcess.HasExited)
            {
                try
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Killing process {0} with process ID {1}", this.vddkManagedProcessName, this.vddkManagedProcessId));

                    this.vddkManagedProcess.Kill();
                }
                catch (Exception exc)
                {
                    this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Format("Failed to kill process {0} with process ID {1}", this.vddkManagedProcessName, this.vddkManagedProcessId), exc);
                }
            }
        } 

        /// <summary>
        /// Works in two steps. First, under the lock, it asks the child over IPC to terminate.
        /// Second, it waits up to 30 seconds for the child to exit and kills it if that wait times
        /// out. If the lock times out or Terminate fails, the rethrow reaches the outer catch and
        /// the wait-and-kill step is skipped. Dispose itself never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                bool isLockTaken = false;

                try
                {
                    Monitor.TryEnter(SyncObject, LockTimeout, ref isLockTaken);

                    if (!isLockTaken)
                    {
                        throw new TimeoutException();
                    }

                    ServiceReturn<ulong> serviceReturn = null;

                    vddkManagedClientProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), (proxy) =>
                    {
                        serviceReturn = proxy.Terminate();
                    },
                   null, ServiceTimeoutType.OnConnect);

                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Terminate returned: ");
                        this.logProvider.Trace("", serviceReturn.ReturnMessage);
                        throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                    }
                }
                catch (Exception exc)
                {
                    this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Could not perform vddk disconnect", exc);
                    throw;
                }
                finally
                {
                    if (isLockTaken)
                    {
                        Monitor.Exit(SyncObject);
                    }
                }

                try
                {
                    // With no child started, the ?. yields null rather than false, so nothing is
                    // killed. True means the child exited within the timeout.
                    if (this.vddkManagedProcess?.WaitForExit((int) ProcessStopTimeout.TotalMilliseconds) == false)
                    {
                        this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Timed out waiting for process to exit: Process {0} with process ID {1}", this.vddkManagedProcessName, this.vddkManagedProcessId));

                        this.KillProcess();
                    }
                }
                catch (Exception exc)
                {
                    this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Format("Failed to stop process {0} with process ID {1}", this.vddkManagedProcessName, this.vddkManagedProcessId), exc);
                }
            }
            catch
            {
                //no-op
            }
        }

        /// <summary>
        /// Any exception, including a non-success result turned into one, is mapped to false so the
        /// wait loop simply tries again.
        /// </summary>
        bool TryPing()
        {
            ServiceReturn serviceReturn = null;

            try
            {
                vddkManagedClientProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), (proxy) =>
                {
                    serviceReturn = proxy.Ping();
                }, null, ServiceTimeoutType.OnConnect, true);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The lock is held across starting the child, waiting for its IPC and the remote connect,
        /// so a concurrent call from another instance waits for all of it. That covers up to 10
        /// minutes of startup inside the 30-minute lock timeout. Only the remote connect is wrapped
        /// in the warning log; start and wait failures propagate unlogged here. The finally
        /// releases the lock in every case.
        /// </summary>
        public byte Connect(string serveraddress, string username, string password, string snapshotMoref, string vmMoref, bool isVCenter, out ulong vixErrorCode, bool readOnly = true, string sslThumbprint = null, string[] transportModes = null, uint port = 0)
        {
            bool isLockTaken = false;

            try
            {
                Monitor.TryEnter(SyncObject, LockTimeout, ref isLockTaken);

                if (!isLockTaken)
                {
                    throw new TimeoutException();
                }

                this.StartProcess();

                this.WaitUntilProcessIpcStarted();

                ServiceReturn<VddkConnectReturn> serviceReturn = null;

                try
                {
                    vddkManagedClientProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), (proxy) =>
                    {
                        serviceReturn = proxy.Connect(serveraddress, username, password, snapshotMoref, vmMoref, isVCenter, readOnly, sslThumbprint, transportModes, port);
                    },
                   null, ServiceTimeoutType.OnConnect);

                    // On a non-success result the child's message is logged and an exception is
                    // thrown, so vixErrorCode and the connection ID are never returned from such a
                    // call.
                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Connect returned: ");
                        this.logProvider.Trace("", serviceReturn.ReturnMessage);
                        throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                    }

                    vixErrorCode = serviceReturn.ReturnData.VixErrorCode;
                    return serviceReturn.ReturnData.ConnectionId;
                }
                catch (Exception exc)
                {
                    this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Could not perform vddk connect", exc);
                    throw;
                }
            }
            finally
            {
                if (isLockTaken)
                {
                    Monitor.Exit(SyncObject);
                }
            }
        }

        /// <summary>
        /// Forwards to the child under the shared lock. The child's returned value becomes
        /// vixErrorCode.
        /// </summary>
        public void Open(byte connectionId, string vmdkPath, out ulong vixErrorCode, bool readOnly = true)
        {
            bool isLockTaken = false;

            try
            {
                Monitor.TryEnter(SyncObject, LockTimeout, ref isLockTaken);

                if (!isLockTaken)
                {
                    throw new TimeoutException();
                }

                ServiceReturn<ulong> serviceReturn = null;

                vddkManagedClientProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), (proxy) =>
                {
                    serviceReturn = proxy.Open(connectionId, vmdkPath, readOnly);
                },
              null, ServiceTimeoutType.OnConnect);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Open returned: ");
                    this.logProvider.Trace("", serviceReturn.ReturnMessage);
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                }

                vixErrorCode = serviceReturn.ReturnData;
            }
            catch (Exception exc)
            {
                this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Could not perform vddk open", exc);
                throw;
            }
            finally
            {
                if (isLockTaken)
                {
                    Monitor.Exit(SyncObject);
                }
            }
        }

        /// <summary>
        /// Same pattern as Open, for the connection ID given. It does not stop the child.
        /// </summary>
        public void Close(byte connectionId, out ulong vixErrorCode)
        {
            bool isLockTaken = false;

            try
            {
                Monitor.TryEnter(SyncObject, LockTimeout, ref isLockTaken);

                if (!isLockTaken)
                {
                    throw new TimeoutException();
                }

                ServiceReturn<ulong> serviceReturn = null;

                vddkManagedClientProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), (proxy) =>
                {
                    serviceReturn = proxy.Close(connectionId);
                },
               null, ServiceTimeoutType.OnConnect);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Close returned: ");
                    this.logProvider.Trace("", serviceReturn.ReturnMessage);
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                }

                vixErrorCode = serviceReturn.ReturnData;
            }
            catch (Exception exc)
            {
                this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Could not perform vddk close", exc);
                throw;
            }
            finally
            {
                if (isLockTaken)
                {
                    Monitor.Exit(SyncObject);
                }
            }
        }

        /// <summary>
        /// Unlike most methods here, this one takes no lock, so reads can run concurrently with
        /// each other and with the locked calls. The bytes returned by the child are copied to the
        /// start of the caller's buffer.
        /// </summary>
        public void Read(byte connectionId, ulong startsector, ulong numSectors, byte[] buffer, out ulong vixErrorCode)
        {
            try
            {
                ServiceReturn<VddkReadReturn> serviceReturn = null;

                vddkManagedClientProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), (proxy) =>
                {
                    serviceReturn = proxy.Read(connectionId, startsector, numSectors);
                },
               null, ServiceTimeoutType.OnConnect);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Read returned: ");
                    this.logProvider.Trace("", serviceReturn.ReturnMessage);
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                }

                vixErrorCode = serviceReturn.ReturnData.VixErrorCode;
                // Copies ReadData.Length bytes. Buffer.BlockCopy throws ArgumentException if the
                // caller's buffer is shorter than that. Bytes beyond that length are left
                // untouched.
                Buffer.BlockCopy(serviceReturn.ReturnData.ReadData, 0, buffer, 0, serviceReturn.ReturnData.ReadData.Length);
            }
            catch (Exception exc)
            {
                this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Could not perform vddk Read", exc);
                throw;
            }
        }

        /// <summary>
        /// Also takes no lock. The whole caller buffer is sent to the child together with the
        /// sector offset and length.
        /// </summary>
        public void Write(byte connectionId, ulong offsetSector, ulong lengthSectors, byte[] buffer, out ulong vixErrorCode)
        {
            try
            {
                ServiceReturn<ulong> serviceReturn = null;

                vddkManagedClientProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), (proxy) =>
                {
                    serviceReturn = proxy.Write(connectionId, offsetSector, lengthSectors, buffer);
                },
               null, ServiceTimeoutType.OnConnect);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Write returned: ");
                    this.logProvider.Trace("", serviceReturn.ReturnMessage);
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                }

                vixErrorCode = serviceReturn.ReturnData;
            }
            catch (Exception exc)
            {
                this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Could not perform vddk Write", exc);
                throw;
            }
        }

        /// <summary>
        /// Returns the transport mode string reported by the child for this connection, under the
        /// shared lock.
        /// </summary>
        public string CurrentTransportMode(byte connectionId)
        {
            bool isLockTaken = false;

            try
            {
                Monitor.TryEnter(SyncObject, LockTimeout, ref isLockTaken);

                if (!isLockTaken)
                {
                    throw new TimeoutException();
                }

                ServiceReturn<string> serviceReturn = null;

                vddkManagedClientProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), (proxy) =>
                {
                    serviceReturn = proxy.CurrentTransportMode(connectionId);
                },
               null, ServiceTimeoutType.OnConnect);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Current Transport Mode returned: ");
                    this.logProvider.Trace("", serviceReturn.ReturnMessage);
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                }

                return serviceReturn.ReturnData;
            }
            catch (Exception exc)
            {
                this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Could not perform vddk current transport mode", exc);
                throw;
            }
            finally
            {
                if (isLockTaken)
                {
                    Monitor.Exit(SyncObject);
                }
            }
        }

        /// <summary>
        /// Ends the given connection in the child but leaves the child running, so a later Connect
        /// can reuse it. Only Dispose stops it.
        /// </summary>
        public void Disconnect(byte connectionId, out ulong vixErrorCode)
        {
            bool isLockTaken = false;

            try
            {
                Monitor.TryEnter(SyncObject, LockTimeout, ref isLockTaken);

                if (!isLockTaken)
                {
                    throw new TimeoutException();
                }

                ServiceReturn<ulong> serviceReturn = null;

                vddkManagedClientProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), (proxy) =>
                {
                    serviceReturn = proxy.Disconnect(connectionId);
                },
               null, ServiceTimeoutType.OnConnect);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Disconnect returned: ");
                    this.logProvider.Trace("", serviceReturn.ReturnMessage);
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", serviceReturn.ReturnResult));
                }

                vixErrorCode = serviceReturn.ReturnData;
            }
            catch (Exception exc)
            {
                this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Could not perform vddk disconnect", exc);
                throw;
            }
            finally
            {
                if (isLockTaken)
                {
                    Monitor.Exit(SyncObject);
                }
            }
        }
    }
}
