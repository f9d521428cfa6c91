using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Exchange
{
    public class ExchangeRestoreProvider : IExchangeRestoreProvider, IDisposable
    {
        /// <summary>
        /// EXEPATH combines this name with the directory of the executing assembly; the constructor
        /// launches whatever path it is given, not this value.
        /// </summary>
        private const string EXE_NAME = "VMBackup.ExchangeService.exe";
        private const string PIPE_NAME = "lannoto_pipe_edb";
        /// <summary>
        /// Process.GetProcessesByName matches names without the .exe extension, so this is EXE_NAME
        /// without it.
        /// </summary>
        private const string PROCESS_NAME = "VMBackup.ExchangeService";

		/// <summary>
		/// Computed once, when the type is first used, from the location of the assembly that
		/// contains this class.
		/// </summary>
		public static string EXEPATH = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), EXE_NAME);

		/// <summary>
		/// The binding and the factory are built once in the constructor and shared by every call;
		/// each call gets its own short-lived channel from pipeFactory.
		/// </summary>
		readonly NetNamedPipeBinding binding;
        readonly ChannelFactory<IExchangeRestoreProvider> pipeFactory;
        private readonly IAuthTokenManager _authTokenManager;
        /// <summary>
        /// Static, so all instances share one token and the most recent InitializeStreamV9 sets it
        /// for all of them. Until that call succeeds it holds Guid.Empty.
        /// </summary>
        private static Guid _exchangeSessionToken;
        private string filepath;
        private string filename;
        /// <summary>
        /// The tracked helper process, either adopted by name or started here. RestartProcess
        /// restarts only when this is non-null.
        /// </summary>
        private Process p;
        /// <summary>
        /// Written by Dispose and read by StartProcess, both under disposeLock, so a provider that
        /// is being disposed refuses to start a new process.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Serializes all pipe calls on this instance, so a retry's process restart can never run
        /// while another thread's call is in flight.
        /// </summary>
        private object globallock = new object();
        private object disposeLock = new object();
        /// <summary>
        /// Created lazily by the ServiceAuthDetails property and unregistered from the token
        /// manager in Dispose.
        /// </summary>
        private ServiceAuthDetails _authDetails;

        /// <summary>
        /// Splits the given executable path into a directory, which also becomes the working
        /// directory, and a file name. It configures the binding, creates the channel factory and
        /// starts or adopts the helper process. A plain Exception is thrown when StartProcess
        /// returns false, for example when the launched process has already exited after the 10
        /// second wait.
        /// </summary>
        public ExchangeRestoreProvider(IAuthTokenManager authTokenManager,string ExchangeRestoreServiceExePath )
        {
            _authTokenManager = authTokenManager;

            filepath = Path.GetDirectoryName(ExchangeRestoreServiceExePath);
            filename = Path.GetFileName(ExchangeRestoreServiceExePath);

            binding = new NetNamedPipeBinding();
            // The quotas are raised to int.MaxValue so that large replies, such as full emails or
            // long item lists, are not rejected by WCF's default reader limits.
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = int.MaxValue;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            // Set the timeouts to arbitrary high values because we need them to be very long!!!!!
            binding.CloseTimeout = TimeSpan.FromMinutes(30);
            binding.OpenTimeout = TimeSpan.FromMinutes(30);
            binding.SendTimeout = TimeSpan.FromMinutes(30);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(30);
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            // In buffered transfer mode WCF requires MaxBufferSize to equal
            // MaxReceivedMessageSize, so both are set to the same value.
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxReceivedMessageSize = int.MaxValue;

            // No connection is made here. A connection is attempted only when a method is called
            // on a channel created from this factory.
            pipeFactory =
                new ChannelFactory<IExchangeRestoreProvider>(binding,
                    new EndpointAddress("net.pipe://localhost/" + PIPE_NAME));


            // Construction only succeeds once a helper process has been adopted or has survived
            // its startup wait.
            if (!StartProcess())
                throw new Exception();
        }

        /// <summary>
        /// Returns false if the provider is disposed or the launch fails. It returns true either
        /// after adopting an existing process with PROCESS_NAME or after starting one that is still
        /// running 10 seconds later.
        /// </summary>
        bool StartProcess()
        {
            // The lock is held only for the check. A Dispose that starts after this point can
            // still run while the process is being launched.
            lock (disposeLock)
                if (disposed)
                {
                    return false;
                }

            //check if the service is already runing.
            Process[] oProcess = Process.GetProcessesByName(PROCESS_NAME);
            // If several processes share the name, the first one returned is adopted. Because the
            // pipe name is fixed, every instance connects to whichever process is listening,
            // whatever process p refers to.
            if (oProcess.Length > 0)
            {
                p = oProcess.First();
                return true;
            }

            try
            {
                var sProcess = Path.Combine(filepath, filename);
                // With UseShellExecute true, WindowStyle Hidden is what hides the window;
                // CreateNoWindow only takes effect when UseShellExecute is false.
                var s = new ProcessStartInfo(sProcess)
                {
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WorkingDirectory = filepath,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                
                // Process.Start can return null when no new process is started. In that case the
                // method still returns true and p stays null, so later failures will not trigger a
                // restart.
                var process = Process.Start(s);

                // The fixed 10 second wait gives an immediate crash time to show up as HasExited
                // before the process is accepted. A process that is still running but not yet
                // listening is not detected here.
                Thread.Sleep(TimeSpan.FromSeconds(10));
                if (process != null && process.HasExited)
                {
	                Tracer.Error("Process start was not successful", this, MethodInfo.GetCurrentMethod().Name);
					return false;
                }

                p = process;

                return true;
            }
			catch (Exception e)
			{
				// Every launch error is logged and reported as false. The constructor turns that
				// into an exception, and RestartProcess turns it into ALTERR_EXCHANGEPROVIDER_027.
				Tracer.Error("Failed to initialize exchange process", e, this, MethodInfo.GetCurrentMethod().Name);
				return false;
			}
		}

        /// <summary>
        /// Tries a graceful Close and falls back to Abort if Close throws, which it does on a
        /// faulted channel; then it disposes the channel. A null provider is ignored, and any other
        /// failure is rethrown as ALTERR_EXCHANGEPROVIDER_001. On a failed attempt this runs twice
        /// for the same channel, once in the catch and once in the finally.
        /// </summary>
        private void CloseChannel(IExchangeRestoreProvider provider)
        {
            try
            {
                if (provider == null)
                    return;

                try
                {
                    ((ICommunicationObject)((IClientChannel)provider)).Close();
                }
                catch
                {
                    ((IClientChannel)provider).Abort();
                }

                ((IDisposable)provider).Dispose();
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_EXCHANGEPROVIDER_001", ex);
            }
        }

        #region IExchangeRestoreProvider Members

        /// <summary>
        /// Passes edbpath and location through without a session token check, since no session
        /// exists yet at this stage.
        /// </summary>
        public void Initialize(string edbpath, BackupLocation location)
        {
            lock (globallock)
            {
                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                // The loop runs at most twice. Attempt 1 throws, so the channel is closed, the
                // process is restarted and restarted becomes true. Attempt 2 either returns or
                // throws the wrapped error. Every later method repeats this shape.
                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        provider.Initialize(edbpath, location);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A second failure is wrapped with the code, the |^| separator and
                        // edbpath, keeping the original exception as the inner exception.
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_003|^|" + edbpath, ex);

                        // The failed channel is released before the process it talks to is killed
                        // and replaced.
                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        // Also runs after the return on the success path, so a channel is never
                        // kept between calls.
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a page of preview items beginning at startItem. A null list counts as a failure:
        /// it triggers a restart and a retry, and a second null surfaces as 006 wrapping 005.
        /// </summary>
        public List<ExchangePreview> RetrievePreviewItems(int startItem, int count, Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                // A token mismatch throws immediately, without touching the pipe or retrying, so a
                // stale token never causes a restart.
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_004");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        var l = provider.RetrievePreviewItems(startItem, count, exchangeSessionToken);
                        if (l == null)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_005");

                        return l;
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_006|^|RetrievePreviewItems", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the request after the token check, with one restart-and-retry on failure. There
        /// is no return value to validate.
        /// </summary>
        public void RequestPreviewItems(string n, Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_007");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        provider.RequestPreviewItems(n, exchangeSessionToken);
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_008|^|RequestPreviewItems", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Same single-retry pattern as RequestPreviewItems, forwarding nodeID for the remote side
        /// to expand.
        /// </summary>
        public void RequestTreeSubNodes(string nodeID, Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_009");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        provider.RequestTreeSubNodes(nodeID, exchangeSessionToken);
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_010|^|RequestTreeSubNodes", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// newAck is assigned only by the remote call. Every path that does not return throws,
        /// which satisfies the compiler's out-parameter rule.
        /// </summary>
        public List<ExchangeTreeNode> RetrieveTreeNodes(int max, long ack, out long newAck, Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_011");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        var l = provider.RetrieveTreeNodes(max, ack, out newAck, exchangeSessionToken);
                        // A null list is turned into an exception so that it goes through the same
                        // restart-and-retry path as a transport failure.
                        if (l == null)
                            throw new Exception("Did not receive tree nodes");

                        return l;
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_012|^|RetrieveTreeNodes", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// The bare catch discards the original exception, so the final error carries no inner
        /// exception. Code 014 is also used by CurrentMailboxCount, Extract, ResetExtractList and
        /// QueueExtractItems, so the code alone does not identify the method.
        /// </summary>
        public bool SortActiveMailList(ExchangeColumn col, bool isAscending, Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_013");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        return provider.SortActiveMailList(col, isAscending, exchangeSessionToken);

                    }
                    catch
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_014|^|Extract");

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// The result is an int, so there is no null check. Any returned value, including 0, is
        /// accepted as success.
        /// </summary>
        public int CurrentMailboxCount(Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_013");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        return provider.CurrentMailboxCount(exchangeSessionToken);

                    }
                    catch
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_014|^|Extract");

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the destination path after the token check. As in the methods around it, the
        /// final error drops the inner exception.
        /// </summary>
        public void Extract(string path, Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_013");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        provider.Extract(path, exchangeSessionToken);
                        return;

                    }
                    catch
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_014|^|Extract");

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Same single-retry pattern with no arguments beyond the token.
        /// </summary>
        public void ResetExtractList(Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_013");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        provider.ResetExtractList(exchangeSessionToken);
                        return;

                    }
                    catch
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_014|^|Extract");

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// The list is serialized across the pipe, so the remote side receives a copy. A retry
        /// after a restart sends the same list again to the new process.
        /// </summary>
        public void QueueExtractItems(List<ExchangeItemID> items, Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_013");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        provider.QueueExtractItems(items, exchangeSessionToken);
                        return;

                    }
                    catch
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_014|^|Extract");

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// A null email counts as a failure and is retried once; a second null surfaces as 017
        /// wrapping 016.
        /// </summary>
        public ExchangeEmail GetFullEmail(ExchangeItemID e, Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_015");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        var l = provider.GetFullEmail(e, exchangeSessionToken);
                        if (l == null)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_016");

                        return l;
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_017|^|GetFullEmail", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Same null-as-failure rule as GetFullEmail, using codes 019 and 020.
        /// </summary>
        public ExchangeExtractionProgress GetExtractionProgress(Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_018");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        var l = provider.GetExtractionProgress(exchangeSessionToken);
                        if (l == null)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_019");

                        return l;
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_020|^|GetExtractionProgress", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// A failure here also restarts the process, and the cancel is then sent once more to the
        /// replacement process.
        /// </summary>
        public void CancelExtraction(Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_021");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        provider.CancelExtraction(exchangeSessionToken);
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_022|^|CancelExtraction", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// On first access it builds auth details from two new GUIDs, registers them with the token
        /// manager and caches them. Later accesses return the cached object until Dispose clears
        /// it.
        /// </summary>
        private ServiceAuthDetails ServiceAuthDetails
        {
            get
            {
                if (_authDetails == null)
                {
                    // The details are registered before they are cached. If AddToken throws, the
                    // field stays null and the next access generates fresh GUIDs.
                    var authDetails = new ServiceAuthDetails(Guid.NewGuid(),Guid.NewGuid().ToString());
                    _authTokenManager.AddToken(authDetails);
                    _authDetails = authDetails;
                }

                return _authDetails;
            }
        }

        /// <summary>
        /// Only the remote side's InitializeSbl is used; InitializeStreamV9 calls it through the
        /// channel.
        /// </summary>
        public void InitializeSbl(ServiceAuthDetails serviceAuthDetails)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// On each attempt the same channel first receives the auth details and then opens the
        /// stream. Both calls are repeated after a restart, reusing the cached auth details. The
        /// token from the successful attempt is stored for all later token checks.
        /// </summary>
        public void InitializeStreamV9(Guid realmId, string customerID, string clusterID, string vmID,
            DateTime version, string originalPath, string edbLocation, string password, HostType hostType, BackupLocation location, out Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        provider.InitializeSbl(ServiceAuthDetails);
                        provider.InitializeStreamV9(realmId, customerID, clusterID, vmID, version, originalPath, edbLocation,
                            password, hostType, location, out exchangeSessionToken);
                        // Because the field is static, any earlier token held by a caller, on this
                        // instance or another, stops matching.
                        _exchangeSessionToken = exchangeSessionToken;
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_024|^|InitializeStreamV7", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Has no token check, so it can be called with or without an open session.
        /// </summary>
        public void Reset()
        {
            lock (globallock)
            {
                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        provider.Reset();
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_025|^|Reset", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Makes a single attempt with no restart. DisposeProcess calls Quit, and restarting here
        /// on failure would loop back into DisposeProcess.
        /// </summary>
        public void Quit()
        {
            lock (globallock)
            {
                IExchangeRestoreProvider provider = null;

                try
                {
                    provider = pipeFactory.CreateChannel();
                    provider.Quit();
                    return;
                }
                catch (Exception ex)
                {
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_026|^|Quit", ex);
                }
                finally
                {
                    CloseChannel(provider);
                }
            }
        }

        /// <summary>
        /// A null result is returned as is, unlike the list methods above. Its final error code is
        /// the same 024 used by InitializeStreamV9.
        /// </summary>
        public List<ExchangeTreeNode> GetSubfolders(string nodeID, Guid exchangeSessionToken)
        {
            lock (globallock)
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_013");

                IExchangeRestoreProvider provider = null;
                bool restarted = false;

                while (true)
                {
                    try
                    {
                        provider = pipeFactory.CreateChannel();
                        return provider.GetSubfolders(nodeID, exchangeSessionToken);
                    }
                    catch (Exception ex)
                    {
                        if (restarted)
                            throw new Exception("ALTERR_EXCHANGEPROVIDER_024|^|InitializeStream", ex);

                        CloseChannel(provider);
                        RestartProcess();
                        restarted = true;
                    }
                    finally
                    {
                        CloseChannel(provider);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// First asks the helper to quit and waits a second, then kills it whether or not Quit
        /// succeeded. Kill on a process that has already exited throws, and that is logged only as
        /// a warning. p is left set; RestartProcess clears it.
        /// </summary>
        private void DisposeProcess()
        {
            if (p != null)
            {
                try
                {
                    // Quit takes globallock. When this runs from a retry inside a locked method,
                    // Monitor's reentrancy lets the same thread take the lock again instead of
                    // deadlocking.
                    Quit();
                    Thread.Sleep(1000);
                }
                catch
                {
                }

                try
                {
                    p.Kill();
                    Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
	                Tracer.Warn("Failed to dispose process", ex, this, MethodInfo.GetCurrentMethod().Name);
                }   
            }
        }

        /// <summary>
        /// Stops the tracked process and starts a new one. If p is null, nothing is stopped or
        /// started and the retry goes to whatever is listening on the pipe.
        /// </summary>
        private void RestartProcess()
        {
            DisposeProcess();

            if (p != null)
            {
                p = null;
                // After Dispose, StartProcess returns false, so a retry that overlaps disposal
                // ends with ALTERR_EXCHANGEPROVIDER_027.
                if (!StartProcess())
                    throw new Exception("ALTERR_EXCHANGEPROVIDER_027");
            }
        }

        /// <summary>
        /// Marks the provider disposed first, so that no new process can be started, then
        /// unregisters the auth token and stops the process. DisposeProcess goes through Quit and
        /// therefore waits for any call that holds globallock.
        /// </summary>
        public void Dispose()
        {
            lock (disposeLock)
                disposed = true;

            try
            {
                // A token exists only if InitializeStreamV9 has read ServiceAuthDetails. A removal
                // failure is logged, and the field is still cleared in finally.
                if (_authDetails != null)
                    _authTokenManager.RemoveToken(_authDetails);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to remove token", ex, this, MethodInfo.GetCurrentMethod().Name);

	        }
            finally
            {
                _authDetails = null;
	        }

            DisposeProcess();
        }
    }
}
