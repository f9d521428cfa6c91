/*
 * Wraps three WAN proxies (handshake, rollback and retention) to talk to an offsite backup server:
 * building connection settings, opening and authenticating a connection, running a rollback
 * session, and doing retention, folder deletion, folder size and restore-detail queries.
 * GetConnectionDetails produces a ConnectionDetail; OpenConnection negotiates the protocol,
 * authenticates, and then rewrites that same instance's credentials with the returned token, so
 * later calls sharing it send the token. PerformRollback builds a session from the authentication
 * result, starts it, hands it to Rollback for polling, and closes it in a finally block. The last
 * four methods each make one proxy call and turn a non-Success result into an Exception whose
 * message joins a code, the result and the remote return code with "|^|".
 */
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.BackupServer.Interfaces.Helpers;
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lannoto.Providers.Controllers.V6Helpers
{
    /// <summary>
    /// Provides access to OPEN Helper actions that the offsite WAN servers make available.
    /// </summary>
    public class OffsiteProviderV6 : IOffsiteProvider
    {
        private readonly ILogProvider logProvider;
        private readonly IWanHandshakeProxy wanHandshakeProxy;
        private readonly IWanRollbackProxy wanRollbackProxy;
        private readonly IWanRetentionProxy wanRetentionProxy;

        /// <summary>
        /// Initializes a new instance of the <see cref="OffsiteProviderV6"/> class.
        /// </summary>
        /// <param name="wanHandshakeProxy"></param>
        /// <param name="wanRollbackProxy"></param>
        /// <param name="wanRetentionProxy"></param>
        /// <param name="logProvider"></param>
        public OffsiteProviderV6(
            IWanHandshakeProxy wanHandshakeProxy,
            IWanRollbackProxy wanRollbackProxy,
            IWanRetentionProxy wanRetentionProxy,
            ILogProvider logProvider = null)
        {
            // The proxies are stored as given, with no null check, so a missing proxy only
            // surfaces when a method first calls it.
            this.wanHandshakeProxy = wanHandshakeProxy;
            this.wanRollbackProxy = wanRollbackProxy;
            this.wanRetentionProxy = wanRetentionProxy;
            // Falls back to a BlankLogProvider when no logger is passed, so logProvider is never
            // null.
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        /// <summary>
        /// Gets the connection details for the specified backup location.
        /// </summary>
        /// <param name="backupLocation"></param>
        /// <returns></returns>
        public ConnectionDetail GetConnectionDetails(ServerBackupLocation backupLocation)
        {
            // Any failure while reading the location is wrapped with ALTERR_OFFSITEPROVIDER_001,
            // with the original as the inner exception. A null backupLocation, Credential or
            // ControlPort conversion problem are examples.
            try
            {
                // All four timeouts are 15 minutes. SessionToken and UserAccountId start empty;
                // OpenConnection later fills UserAccountId and AuthToken on this object. The port
                // is formatted with the invariant culture, so the string does not depend on the
                // thread's culture settings.
                var result = new ConnectionDetail
                {
                    SessionToken = string.Empty,
                    UserName = backupLocation.Credential.Username,
                    Password = backupLocation.Credential.Password,
                    UserAccountId = string.Empty,
                    CloseTimeout = new TimeSpan(0, 0, 15, 0),
                    OpenTimeout = new TimeSpan(0, 0, 15, 0),
                    ReceiveTimeout = new TimeSpan(0, 0, 15, 0),
                    ServerAddress = backupLocation.ServerAddress,
                    ServerPort = backupLocation.ControlPort.ToString(CultureInfo.InvariantCulture),
                    ServerWcfChannelName = "WanProtocolService",
                    SendTimeout = new TimeSpan(0, 0, 15, 0)
                };

                return result;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_OFFSITEPROVIDER_001", e);
            }
        }

        /// <summary>
        /// Initiates a connection with the offsite backup server.
        /// </summary>
        /// <param name="connectionDetail"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public AuthenticationResult OpenConnection(ConnectionDetail connectionDetail)
        {
            // Every exception raised in this block, including the specific codes thrown below, is
            // rewrapped as ALTERR_OFFSITEPROVIDER_005. Callers must look at InnerException to tell
            // the causes apart.
            try
            {
                //negotiate WAN protocol version
                var openReturn = wanHandshakeProxy.OpenConnection(connectionDetail, wanHandshakeProxy.ProtocolVersion, out string maxSupportedProtocolVersion);
                // The handshake offers the proxy's own ProtocolVersion.
                // maxSupportedProtocolVersion is not examined; a mismatch simply aborts with
                // ALTERR_OFFSITEPROVIDER_002.
                if (openReturn.ReturnResult == RemoteReturnResult.ProtocolVersionNotSupported)
                {
                    //if we couldn't negotiate a protocol version, exit
                    throw new Exception("ALTERR_OFFSITEPROVIDER_002");
                }

                if (openReturn.ReturnResult != RemoteReturnResult.Success)
                {
                    // These two handshake codes are rethrown under their own names. Any other
                    // failure produces a message like
                    // "ALTERR_OFFSITEPROVIDER_003|^|<result>|^|<code>".
                    if (openReturn.ReturnCode == "ALTERR_WANHANDSHAKEPROXY_003")
                    {
                        throw new Exception("ALTERR_WANHANDSHAKEPROXY_003");
                    }
                    if (openReturn.ReturnCode == "ALTERR_WANHANDSHAKEPROXY_004")
                    {
                        throw new Exception("ALTERR_WANHANDSHAKEPROXY_004");
                    }
                    throw new Exception("ALTERR_OFFSITEPROVIDER_003|^|" + openReturn.ReturnResult.ToString() + "|^|" + openReturn.ReturnCode);
                }

                //authenticate
                var authResult = wanHandshakeProxy.Authenticate(connectionDetail);
                // On success the caller's connectionDetail is changed in place. The token becomes
                // both AuthToken and Password, and the user name becomes a fixed token-user name,
                // so later proxy calls with this instance authenticate by token instead of the
                // stored credentials.
                if (authResult.Authenticated)
                {
                    connectionDetail.AuthToken = authResult.Token;
                    connectionDetail.UserAccountId = authResult.UserAccountId;
                    connectionDetail.UserName = "LannotoAbsTokenUser0001";
                    connectionDetail.Password = authResult.Token;
                }
                else
                {
                    //not authenticated
                    throw new Exception("ALTERR_OFFSITEPROVIDER_004");
                }

                // The returned result carries the Token and UserAccountId that PerformRollback
                // needs to build its Session.
                return authResult;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_OFFSITEPROVIDER_005", e);
            }
        }

        /// <summary>
        /// Performs a rollback operation for a specified vm on the offsite server.
        /// </summary>
        /// <param name="vmGuid"></param>
        /// <param name="connectionDetails"></param>
        /// <param name="authenticationResult"></param>
        /// <param name="operationTimestamp"></param>
        /// <param name="hostId"></param>
        /// <param name="hostName"></param>
        /// <param name="error"></param>
        /// <param name="errorCode"></param>
        /// <param name="closeSessionError"></param>
        /// <param name="friendlyNames"></param>
        /// <param name="sessionRepositoryDetails"></param>
        /// <returns></returns>
        public void PerformRollback(string vmGuid, ConnectionDetail connectionDetails,
            AuthenticationResult authenticationResult, DateTime operationTimestamp, string hostId, string hostName,
            out bool error, out string errorCode, out string closeSessionError,
            IList<KeyValuePair<string, string>> friendlyNames = null,
            SessionRepositoryDetails sessionRepositoryDetails = null)
        {
            // Gates the close in the finally block. It is set true before StartRollbackSession is
            // called, so a close is attempted even when the start call fails or throws.
            var sessionStarted = false;

            //hard-coded Id as it is not used
            var sessionId = Guid.NewGuid().ToString();

            // The out values are set up front, so a normal return reports no error and no close
            // error unless later steps change them.
            closeSessionError = string.Empty;
            error = false;
            errorCode = string.Empty;
            DisallowStartSessionReason disallowStartSessionReason;
            // The session pairs the token and account id from OpenConnection with the locally
            // generated sessionId. That same id is later passed to CloseRollbackSession, and
            // Rollback polls with session.Id.
            try
            {
                //set up session details
                var session = new Session(
                        authenticationResult.Token,
                        Session.SessionTypes.RollbackSession,
                        DateTime.MaxValue,
                        SessionStatus.Running,
                        sessionId,
                        authenticationResult.UserAccountId,
                        hostId,
                        Session.ClientTypes.MachineController);

                //add vm session details
                var vmFriendlyName = string.Empty;
                // The first entry whose key matches vmGuid case-insensitively supplies the name; a
                // key "ABC-1" matches a vmGuid "abc-1". A null list or no match leaves the name
                // empty.
                if (friendlyNames != null)
                {
                    foreach (var friendlyName in friendlyNames)
                    {
                        if (friendlyName.Key.Equals(vmGuid, StringComparison.OrdinalIgnoreCase))
                        {
                            vmFriendlyName = friendlyName.Value;
                            break;
                        }
                    }
                }

                // operationTimestamp fills the first timestamp slot, and the second is
                // DateTime.MinValue.
                var sessionVm = new SessionVm(vmGuid, vmFriendlyName, operationTimestamp, DateTime.MinValue)
                {
                    HostName = hostName
                };

                session.Vms.Add(sessionVm);

                sessionStarted = true;

                //start rollback session
                var startReturn = wanRollbackProxy.StartRollbackSession(connectionDetails, session, out disallowStartSessionReason, sessionRepositoryDetails);

                // A start rejected because the user and host already have a session maps to
                // ALTERR_OFFSITEPROVIDER_006. Other failures map to 007 with the result and code
                // appended.
                if (startReturn.ReturnResult != RemoteReturnResult.Success)
                {
                    if (disallowStartSessionReason == DisallowStartSessionReason.ExistingSessionForUserHost)
                    {
                        throw new Exception("ALTERR_OFFSITEPROVIDER_006");
                    }
                    throw new Exception("ALTERR_OFFSITEPROVIDER_007|^|" + startReturn.ReturnResult.ToString() + "|^|" + startReturn.ReturnCode);
                }

                // Blocks until the server reports the session has stopped running; the final
                // poll's error and errorCode become this method's outputs.
                this.Rollback(connectionDetails, session, out error, out errorCode);
            }
            catch (Exception ex)
            {
                // Any exception, including those from Rollback, is wrapped as
                // ALTERR_OFFSITEPROVIDER_105. The finally block runs before it propagates.
                throw new Exception("ALTERR_OFFSITEPROVIDER_105", ex);
            }
            finally
            {
                // A failed close does not throw. It is recorded as "<result>: <code>" in
                // closeSessionError, so the rollback outcome in error and errorCode stays separate
                // from the close outcome.
                if (sessionStarted)
                {
                    //close rollback session
                    var closeReturn = wanRollbackProxy.CloseRollbackSession(connectionDetails, sessionId);

                    if (closeReturn.ReturnResult != RemoteReturnResult.Success)
                    {
                        closeSessionError = closeReturn.ReturnResult.ToString() + ": " + closeReturn.ReturnCode;
                    }
                }
            }
        }

        /// <summary>
        /// Performs a rollback operation.
        /// </summary>
        /// <param name="connectionDetails"></param>
        /// <param name="session"></param>
        /// <param name="error"></param>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public void Rollback(
            ConnectionDetail connectionDetails,
            Session session,
            out bool error,
            out string errorCode)
        {
            // Can also be called directly with a session already started elsewhere; only
            // session.Id is used to address it.
            error = false;
            errorCode = string.Empty;

            var returnSessionRunning = false;

            //poll for rollbacks to start
            var startReturn = wanRollbackProxy.StartRollbackIfNecessary(
                connectionDetails,
                session.Id,
                out returnSessionRunning);

            // A failed start throws ALTERR_OFFSITEPROVIDER_008. There is no catch here, so when
            // called from PerformRollback it arrives wrapped in 105.
            if (startReturn.ReturnResult != RemoteReturnResult.Success)
            {
                throw new Exception("ALTERR_OFFSITEPROVIDER_008|^|" + startReturn.ReturnResult + "|^|"
                    + startReturn.ReturnCode);
            }

            // Because this is a do-while, there is always at least one 20-second wait and one
            // poll. The running flag from StartRollbackIfNecessary is overwritten by the first
            // poll. There is no poll limit; a rollback lasting 10 minutes takes about 30 polls,
            // all on the calling thread.
            do
            {
                //wait 20s before a status poll
                System.Threading.Thread.Sleep(20000);

                //poll rollback status
                var pollReturn = wanRollbackProxy.PollRollbackStatus(connectionDetails, session.Id, out returnSessionRunning, out error, out errorCode);
                // A failed poll stops the loop at once with ALTERR_OFFSITEPROVIDER_108; the error
                // outputs then hold whatever that poll set.
                if (pollReturn.ReturnResult != RemoteReturnResult.Success)
                {
                    throw new Exception("ALTERR_OFFSITEPROVIDER_108|^|" + pollReturn.ReturnResult.ToString() + "|^|" + pollReturn.ReturnCode);
                }
            }
            while (returnSessionRunning);
        }

        /// <summary>
        /// Performs retention on the offsite backup server.
        /// </summary>
        /// <param name="connectionDetails"></param>
        /// <param name="host"></param>
        /// <param name="virtualMachine"></param>
        /// <param name="cutoffDate"></param>
        /// <exception cref="Exception"></exception>
        public void PerformRetention(
            ConnectionDetail connectionDetails,
            Host host,
            VirtualMachineRestoreDetails virtualMachine,
            DateTime cutoffDate)
        {
            // Here the second argument is the vm name, as in the other folder calls.
            var vm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MinValue, DateTime.MinValue);

            // The folder is addressed by the host's ClusterId together with a SessionVm carrying
            // the VM's system id and name. Both timestamps are DateTime.MinValue; only cutoffDate
            // tells the server which data to keep.
            var retentionReturn = wanRetentionProxy.PerformRetention(
                connectionDetails, host.ClusterId, vm, cutoffDate);

            // A non-Success result throws ALTERR_OFFSITEPROVIDER_009 with the result and return
            // code appended.
            if (retentionReturn.ReturnResult != RemoteReturnResult.Success)
            {
                throw new Exception("ALTERR_OFFSITEPROVIDER_009|^|" + retentionReturn.ReturnResult.ToString()
                    + "|^|" + retentionReturn.ReturnCode);
            }
        }

        /// <summary>
        /// Deletes a folder on the offsite backup server.
        /// </summary>
        /// <param name="connectionDetails"></param>
        /// <param name="host"></param>
        /// <param name="virtualMachine"></param>
        /// <exception cref="Exception"></exception>
        public void DeleteFolder(ConnectionDetail connectionDetails,
            Host host,
            VirtualMachineRestoreDetails virtualMachine)
        {
            // Unlike retention, both timestamps here are DateTime.MaxValue; the folder is again
            // located by ClusterId plus the VM's system id and name.
            var vm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MaxValue, DateTime.MaxValue);
            var deleteReturn = wanRetentionProxy.DeleteFolder(
                connectionDetails, host.ClusterId, vm);

            // A failed delete throws ALTERR_OFFSITEPROVIDER_010 with the result and return code
            // appended.
            if (deleteReturn.ReturnResult != RemoteReturnResult.Success)
            {
                throw new Exception("ALTERR_OFFSITEPROVIDER_010|^|" + deleteReturn.ReturnResult.ToString()
                    + "|^|" + deleteReturn.ReturnCode);
            }
        }

        /// <summary>
        /// Retrieves the size of a folder on the offsite backup server.
        /// </summary>
        /// <param name="connectionDetails"></param>
        /// <param name="host"></param>
        /// <param name="virtualMachine"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public long GetFolderSize(
            ConnectionDetail connectionDetails,
            Host host,
            VirtualMachineRestoreDetails virtualMachine)
        {
            long result;

            var vm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MaxValue, DateTime.MaxValue);
            // The proxy fills result through its out parameter. The value is returned only when
            // the call reports Success.
            var retentionReturn = wanRetentionProxy.GetFolderSize(connectionDetails, host.ClusterId, vm, out result);

            // A failed size query throws ALTERR_OFFSITEPROVIDER_011 instead of returning the out
            // value.
            if (retentionReturn.ReturnResult != RemoteReturnResult.Success)
            {
                throw new Exception("ALTERR_OFFSITEPROVIDER_011|^|" + retentionReturn.ReturnResult.ToString()
                    + "|^|" + retentionReturn.ReturnCode);
            }

            return result;
        }

        /// <summary>
        /// Retrieves restore info for a specified vm.
        /// </summary>
        /// <param name="connectionDetails"></param>
        /// <param name="host"></param>
        /// <param name="virtualMachine"></param>
        /// <param name="timestamp"></param>
        /// <param name="timestampType"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public VirtualMachineRestoreDetails GetVirtualMachineRestoreDetails(
            ConnectionDetail connectionDetails,
            Host host,
            VirtualMachine virtualMachine,
            DateTime timestamp,
            TimestampType timestampType)
        {
            VirtualMachineRestoreDetails result;

            // timestampType decides which slot receives timestamp. OperationTimestamp puts it in
            // the second slot with MaxValue in the first; any other type puts it in the first slot
            // with MaxValue in the second.
            var vm = (timestampType == TimestampType.OperationTimestamp) ?
                new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MaxValue, timestamp)
                : new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, timestamp, DateTime.MaxValue);

            // This query goes through the handshake proxy, not the retention proxy. The same
            // timestampType is also passed on to the server.
            var retval = wanHandshakeProxy.GetVirtualMachineRestoreDetails(connectionDetails, host.ClusterId, vm, timestampType, out result);

            // A failure throws ALTERR_OFFSITEPROVIDER_012; otherwise the proxy-filled result is
            // returned.
            if (retval.ReturnResult != RemoteReturnResult.Success)
            {
                throw new Exception("ALTERR_OFFSITEPROVIDER_012|^|" + retval.ReturnResult.ToString() + "|^|" + retval.ReturnCode);
            }

            return result;
        }
    }
}
