/*
 * Client side of the backup server's WAN protocol. Each method opens a new channel through
 * ClientManager, forwards its arguments to the matching service operation, and returns the
 * service's RemoteReturn and out values. Most operations also send the connection's auth token.
 * Every method disposes its factory and channel in a finally block. Apart from the retries in the
 * two poll methods, exceptions from a call reach the caller unchanged. A successful
 * StartBackupSession starts background polling of the session through the shared
 * SessionPollManager, and CloseBackupSession and PerformVerification stop that polling before they
 * call the server.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using Lannoto.Contracts.BackupServer.Data;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using static Lannoto.Contracts.BackupServer.Data.Protocol.Session;
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.BackupServer.Proxy
{
    /// <summary>
    /// Only pollManager persists across calls. Nothing about a connection survives between methods,
    /// so every operation builds and tears down its own factory and channel.
    /// </summary>
    public class WanBackupOperationsProxy : IWanBackupOperationsProxy
    {
        /// <summary>
        /// Polling state lives in this manager's list. For a close to stop the poll, the proxy that
        /// closes a session must share the manager that was used when the session started.
        /// </summary>
        private readonly SessionPollManager pollManager;

        public WanBackupOperationsProxy(SessionPollManager pollManager)
        {
            this.pollManager = pollManager;
        }
        public RemoteReturn VerifyEcHash(ConnectionDetail connectionDetails, string host, List<SessionVm> vms,
            out List<string> vmGuidHasMismatch,
            SessionRepositoryDetails repositoryDetails = null)
        {
            // Both start as null so the finally block can pass them to DisposeConnection even when
            // GetChannelFactory or CreateChannel throws. The same pattern repeats in every method
            // below.
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);

            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // The server fills vmGuidHasMismatch, and repository details are sent as null when
                // omitted. This is the only call here that sends a client type, and it is always
                // LannotoAgent.
                return tcpProxy.VerifyEcHash(connectionDetails.AuthToken, host, vms, repositoryDetails, out vmGuidHasMismatch, ClientTypes.LannotoAgent);
            }
            finally
            {
                // This runs whether the call returned or threw. DisposeConnection catches its own
                // errors, so a failure while closing never hides the call's exception.
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn StartBackupSession(ConnectionDetail connectionDetails, Session session,
            out Session processedSession,
            out DisallowStartSessionReason cannotStartSessionReason,
            SessionRepositoryDetails repositoryDetails = null)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);

            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                var result = tcpProxy.StartBackupSession(connectionDetails.AuthToken, session, repositoryDetails,
                    out processedSession, out cannotStartSessionReason);

                // Polling starts only when the server reports success, and it is keyed by the id
                // of the session passed in, not of processedSession. The poll job opens its own
                // connections, so disposing this call's connection in the finally block does not
                // affect it, and its first poll follows 20 seconds later.
                if (result.ReturnResult == RemoteReturnResult.Successful)
                {
                    pollManager.StartPollingSessionAsync(connectionDetails, session.Id);
                }

                return result;
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn StartVmBackup(ConnectionDetail connectionDetails,
            string sessionId, string vmId, out RetentionResults retentionResults)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Only the session id, VM id and auth token are sent, and retentionResults is
                // filled from the server's reply.
                return tcpProxy.StartVMBackup(connectionDetails.AuthToken, sessionId, vmId, out retentionResults);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn StartFileBackup(ConnectionDetail connectionDetails,
            string sessionId, string vmId, string fileId, bool seeding, out bool allowResumeBackup)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // seeding is passed through unchanged, and the server's reply sets
                // allowResumeBackup.
                return tcpProxy.StartFileBackup(connectionDetails.AuthToken, sessionId, vmId, fileId, seeding,
                    out allowResumeBackup);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn PrepareforfileDataTransfer(ConnectionDetail connectionDetails, string sessionId,
            string vmId, string fileId, long sizeOfTransferRequired, out long freeSpaceAvailable)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Sends the number of bytes the transfer needs and receives the server's free
                // space in freeSpaceAvailable. This method does not compare the two values.
                return tcpProxy.PrepareForFileDataTransfer(connectionDetails.AuthToken, sessionId, vmId, fileId,
                    sizeOfTransferRequired, out freeSpaceAvailable);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn EndFileBackup(ConnectionDetail connectionDetails,
            string sessionId, string vmId, string fileId, string clientResult)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // clientResult is forwarded to the server exactly as given.
                return tcpProxy.EndFileBackup(connectionDetails.AuthToken, sessionId, vmId, fileId, clientResult);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn FinalizeFileBackup(ConnectionDetail connectionDetails, string fileId)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // The file is identified by file id alone, with no session or VM id.
                return tcpProxy.FinalizeFileBackup(connectionDetails.AuthToken, fileId);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn EndVmBackup(ConnectionDetail connectionDetails, string sessionId, string vmId,
            out RetentionResults retentionResults)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Mirrors StartVmBackup and returns the server's retention results for the VM.
                return tcpProxy.EndVMBackup(connectionDetails.AuthToken, sessionId, vmId, out retentionResults);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }


        public RemoteReturn AddJobToHistory(ConnectionDetail connectionDetails, SessionJob sessionJob)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Unlike the other operations, the history calls send no auth token, and
                // connectionDetails is used only to reach the server.
                return tcpProxy.AddJobToHistory(sessionJob);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn UpdateJobInHistory(ConnectionDetail connectionDetails, SessionJob sessionJob)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Same connection handling as AddJobToHistory, also without the auth token.
                return tcpProxy.UpdateJobInHistory(sessionJob);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn CloseBackupSession(ConnectionDetail connectionDetails, string sessionId)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);

            // Get off the polling list first 
            try
            {
                // Polling is stopped before the server closes the session, and any exception from
                // that step is discarded so the close request is still sent. A poll job that is
                // already sleeping may still send one more poll before it sees the removal.
                pollManager.StopPollingSession(sessionId);
            }
            catch (Exception e)
            {
            }

            
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // If this call throws, polling has already been stopped and is not restarted.
                return tcpProxy.CloseBackupSession(connectionDetails.AuthToken, sessionId);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn PollServerSideFileReady(ConnectionDetail connectionDetails, string fileId, bool aborted,
            out bool ready, out float percentage, out string message, out ErrorMessage completeResult, ILogProvider logProvider,
            int retryCount = 0, int retryWait = 2000)
        {
            // A null logger is replaced with a blank one so retry tracing never dereferences null.
            if (logProvider == null)
            {
                logProvider = new Contracts.Interfaces.Logging.BlankLogProvider();
            }
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
        
            // The out values get defaults first so they are assigned on every path out of the
            // method.
            ready = false;
            percentage = 0F;
            message = "";
            completeResult = null;
            
            // failCount counts attempts, whether they succeed or not, and isError is true only to
            // force the first pass. With retryCount 3 and retryWait 2000, attempt 1 runs at once.
            // If it throws, 1 < 3, so the error is logged and the loop repeats. Attempts 2 and 3
            // each wait 2000 ms first, and if attempt 3 throws, 3 >= 3 and the exception is
            // rethrown. With the default retryCount of 0, the first failure is rethrown with no
            // retry.
            var failCount = 0;
            var isError = true;
            while (isError || failCount < retryCount)
            {
                failCount++;

                if (!isError)
                {
                    // The wait applies only before attempts after the first, since isError is true
                    // only on the first pass.
                    Thread.Sleep(retryWait);
                }
                isError = false;
                try
                {
                    tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                    tcpProxy = tcpFactory.CreateChannel();
                    // A successful call returns straight out of the loop, and the finally below
                    // still disposes the connection.
                    return tcpProxy.PollServerSideFileReady(connectionDetails.AuthToken, fileId, aborted, out ready,
                        out percentage, out message, out completeResult);
                }
                catch (Exception e)
                {
                    // The rethrow happens inside the catch, so the finally still disposes this
                    // attempt's connection before the exception leaves.
                    if (failCount >= retryCount)
                        throw e;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed Attempt - Will Retry. ERROR: "+e.Message);
                }
                finally
                {
                    // This runs for each attempt, so every retry builds and disposes its own
                    // factory and channel.
                    ClientManager.DisposeConnection(tcpFactory, tcpProxy);
                }
            }

            return new RemoteReturn(RemoteReturnResult.Failed, "Failed Proxy Call - PollServerSideFileReady");
        }


       

        public RemoteReturn PerformVerification(ConnectionDetail connectionDetails, string sessionId, string vmId, string encryptionKey, out string verificationJobToken)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);

            // Starts empty, and the server's reply sets it to the token that PollVerificationReady
            // accepts as its verificationJobToken argument.
            verificationJobToken = "";
          

            // Get off the polling list first 
            try
            {
                // As in CloseBackupSession, background polling for the session is stopped, with
                // any error ignored, before the verification request is sent.
                pollManager.StopPollingSession(sessionId);
            }
            catch (Exception e)
            {
            }


            try
            {
                
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // If this request throws, polling for the session stays stopped.
                return tcpProxy.PerformVerification(connectionDetails.AuthToken, sessionId, vmId, encryptionKey, out verificationJobToken);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn PollVerificationReady(ConnectionDetail connectionDetails, string sessionId, string verificationJobToken, out VerificationStatus status, out int percentage, out string message, ILogProvider logProvider, int retryCount = 0, int retryWait = 2000)
        {
            // Uses the same retry scheme as PollServerSideFileReady. failCount counts attempts,
            // only attempts after the first wait retryWait ms, and the failure on attempt
            // retryCount is rethrown. When retryCount is 0 or less, the first failure is rethrown.
            if (logProvider == null)
            {
                logProvider = new Contracts.Interfaces.Logging.BlankLogProvider();
            }

            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);

            // status starts as Unknown, and percentage here is an int, unlike the float in
            // PollServerSideFileReady.
            status = VerificationStatus.Unknown;
            percentage = 0;
            message = "";


            var failCount = 0;
            var isError = true;
            while (isError || failCount < retryCount)
            {
                failCount++;

                if (!isError)
                {
                    Thread.Sleep(retryWait);
                }
                isError = false;
                try
                {
                    tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                    tcpProxy = tcpFactory.CreateChannel();
                    // A successful reply returns at once, and status, percentage and message are
                    // exactly what the server sent.
                    return tcpProxy.PollVerificationReady(connectionDetails.AuthToken, sessionId, verificationJobToken, out status, out percentage, out message);
                }
                catch (Exception e)
                {
                    if (failCount >= retryCount)
                        throw e;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed Attempt - Will Retry. ERROR: " + e.Message);
                }
                finally
                {
                    ClientManager.DisposeConnection(tcpFactory, tcpProxy);
                }
            }

            return new RemoteReturn(RemoteReturnResult.Failed, "Failed Proxy Call - PollServerSideFileReady");
        }

        public RemoteReturn SendNewSignatureFile(ConnectionDetail connectionDetails, string sessionId, string vmId,
            string fileId, out string remotePath, out string transferAuthId)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Only ids and the auth token are sent, and the server answers with remotePath and
                // transferAuthId. No file content passes through this call.
                return tcpProxy.SendNewSignatureFile(connectionDetails.AuthToken, sessionId, vmId, fileId,
                    out remotePath, out transferAuthId);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn GetSignatureFile(ConnectionDetail connectionDetails, string sessionId, string vmId,
            string fileId, string destinationPath, out string remotePath, out string transferAuthId)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // destinationPath is sent to the server along with the ids, and remotePath and
                // transferAuthId come back.
                return tcpProxy.GetSignatureFile(connectionDetails.AuthToken, sessionId, vmId, fileId, destinationPath,
                    out remotePath, out transferAuthId);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn GetSignatureFileForSeedingThreshold(ConnectionDetail connectionDetails, string sessionId,
            string vmId, string fileId, string destinationPath, out string remotePath, out string transferAuthId)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Takes the same arguments and returns the same outputs as GetSignatureFile, but
                // calls the server's seeding-threshold variant.
                return tcpProxy.GetSignatureFileForSeedingThreshold(connectionDetails.AuthToken, sessionId, vmId, fileId,
                    destinationPath, out remotePath, out transferAuthId);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn SendDeltaDB_ChangeList(ConnectionDetail connectionDetails, string sessionId, string vmId,
            string fileId, out string remotePath, out string transferAuthId)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Same shape as SendNewSignatureFile: ids go in, and remotePath and transferAuthId
                // come out.
                return tcpProxy.SendDeltaDB_ChangeList(connectionDetails.AuthToken, sessionId, vmId, fileId,
                    out remotePath, out transferAuthId);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn GetRestoreDbFile(ConnectionDetail connectionDetails, string sessionId, string vmId,
            string fileId, string destinationPath, out string remotePath, out string transferAuthId)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Same shape as GetSignatureFile, calling the service operation GetRestoreDBFile.
                return tcpProxy.GetRestoreDBFile(connectionDetails.AuthToken, sessionId, vmId, fileId, destinationPath,
                    out remotePath, out transferAuthId);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn SendDatabaseFile(ConnectionDetail connectionDetails, string sessionId, string vmId,
            string fileId, string remotePath, out string transferAuthId)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Here the caller supplies remotePath, and only transferAuthId comes back.
                return tcpProxy.SendDatabaseFile(connectionDetails.AuthToken, sessionId, vmId, fileId, remotePath,
                    out transferAuthId);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn SendDatabaseFileCompleted(ConnectionDetail connectionDetails, string sessionId, string vmId,
            string fileId, string remotePath, string plainTextHash, string treatedHash)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // Forwards both hash strings unchanged, together with the ids and remotePath.
                return tcpProxy.SendDatabaseFileCompleted(connectionDetails.AuthToken, sessionId, vmId, fileId,
                    remotePath, plainTextHash, treatedHash);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn GetDatabaseFile(ConnectionDetail connectionDetails, string sessionId, string vmId,
            string fileId, string remotePath, bool restoreMode , out string plainTextHash, out string treatedHash, out string transferAuthId)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // restoreMode is forwarded as is, and the server returns both hashes and a
                // transferAuthId.
                return tcpProxy.GetDatabaseFile(connectionDetails.AuthToken, sessionId, vmId, fileId, remotePath, restoreMode,
                    out plainTextHash, out treatedHash, out transferAuthId);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }

        public RemoteReturn ExchangeDataTransferDescriptors(ConnectionDetail connectionDetails, string sessionId,
            string vmId, string fileId, ClientDataTransferDescriptor clientDescriptor,
            out ServerDataTransferDescriptor serverDescriptor)
        {
            var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
            var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);
            try
            {
                tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                tcpProxy = tcpFactory.CreateChannel();
                // The client's descriptor goes to the server, and the server's own descriptor
                // comes back in serverDescriptor.
                return tcpProxy.ExchangeDataTransferDescriptors(connectionDetails.AuthToken, sessionId, vmId, fileId, clientDescriptor, out serverDescriptor);
            }
            finally
            {
                ClientManager.DisposeConnection(tcpFactory, tcpProxy);
            }
        }
    }
}
