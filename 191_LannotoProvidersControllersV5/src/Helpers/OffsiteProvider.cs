/*
 * Drives offsite backup operations through three WAN proxies: building connection settings,
 * opening and authenticating a connection, running a rollback session, and retention, folder-size,
 * folder-deletion and restore-detail requests. GetConnectionDetails creates a ConnectionDetail,
 * and OpenConnection changes that same object in place so it carries the token credentials; the
 * other methods take it as their first argument. Every RemoteReturn other than Success becomes an
 * Exception whose message is an error code. Most of these messages add the result and return code,
 * joined by "|^|". PerformRollback opens a rollback session, calls Rollback to start and poll the
 * rollback, and closes the session in a finally block.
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
using System.Threading;

namespace Lannoto.Providers.ControllersV5.Helpers
{
    public class OffsiteProvider : IOffsiteProvider
    {
        private readonly ILogProvider logProvider;
        private readonly IWanHandshakeProxy wanHandshakeProxy;
        private readonly IWanRollbackProxy wanRollbackProxy;
        private readonly IWanRetentionProxy wanRetentionProxy;

        public OffsiteProvider(IWanHandshakeProxy wanHandshakeProxy,
                               IWanRollbackProxy wanRollbackProxy,
                               IWanRetentionProxy wanRetentionProxy,
                               ILogProvider logProvider = null)
        {
            this.wanHandshakeProxy = wanHandshakeProxy;
            this.wanRollbackProxy = wanRollbackProxy;
            this.wanRetentionProxy = wanRetentionProxy;
            // With no log provider given, a BlankLogProvider is used, so the field is never null.
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        /// <summary>
        ///	    Gets connection details
        /// </summary>
        /// <returns>the ConnectionDetail object</returns>
        public ConnectionDetail GetConnectionDetails(ServerBackupLocation backupLocation)
        {
            try
            {
                // All four timeouts are 15 minutes. The port uses the invariant culture, so a
                // value such as 8080 is not formatted by the local culture. UserAccountId starts
                // empty, and OpenConnection sets it after authentication.
                ConnectionDetail connectionDetails = new ConnectionDetail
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

                return connectionDetails;
            }
            catch (Exception ex)
            {
                // Any failure, such as a null location or Credential, is rethrown with its code
                // and the original exception kept as InnerException.
                throw new Exception("ALTERR_OFFSITEPROVIDER_001", ex);
            }
        }

        /// <summary>
        ///	    Opens a connection to the remote server
        /// </summary>
        public AuthenticationResult OpenConnection(ConnectionDetail connectionDetail)
        {
            try
            {
                string sessionToken;
                var remoteReturn = wanHandshakeProxy.OpenConnection(connectionDetail, wanHandshakeProxy.ProtocolVersion, out sessionToken);

				// A timeout is checked first so it gets its own code rather than the general code
				// used for other failures.
				if (remoteReturn.ReturnResult == RemoteReturnResult.TimedOut)
				{
					throw new Exception("ALTERR_OFFSITEPROVIDER_002");
				}

				if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
				{
				    // These two handshake codes are passed through unchanged. Any other failure is
				    // reported as "ALTERR_OFFSITEPROVIDER_003|^|<result>|^|<code>".
				    if (remoteReturn.ReturnCode == "ALTERR_WANHANDSHAKEPROXY_003")
				    {
					    throw new Exception("ALTERR_WANHANDSHAKEPROXY_003");
				    }
				    if (remoteReturn.ReturnCode == "ALTERR_WANHANDSHAKEPROXY_004")
				    {
					    throw new Exception("ALTERR_WANHANDSHAKEPROXY_004");
				    }
				    throw new Exception("ALTERR_OFFSITEPROVIDER_003|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
				}

				var authenticationResult = wanHandshakeProxy.Authenticate(connectionDetail);
				if (authenticationResult.Authenticated)
				{
					// The caller's connectionDetail is changed in place. The user name becomes the
					// fixed token user and the password becomes the token, so later proxy calls
					// sign in with the token rather than the stored credential.
					connectionDetail.AuthToken = authenticationResult.Token;
					connectionDetail.UserAccountId = authenticationResult.UserAccountId;
					connectionDetail.UserName = "LannotoAbsTokenUser0001";
					connectionDetail.Password = authenticationResult.Token;
				}
				else
				{
					throw new Exception("ALTERR_OFFSITEPROVIDER_004");
				}

				return authenticationResult;
			}
			catch (Exception ex)
			{
				// Every exception is wrapped here, including the specific ones thrown above, so
				// callers find the specific code in InnerException.
				throw new Exception("ALTERR_OFFSITEPROVIDER_005", ex);
			}
		}

		/// <summary>
		///	    Performs a rollback
		/// </summary>
		public void PerformRollback(string vmGuid, ConnectionDetail connectionDetails, AuthenticationResult authenticationResult, DateTime operationTimestamp,
			string hostId, string hostName, out bool error, out string errorCode, out string closeSessionError, IList<KeyValuePair<string, string>> friendlyNames = null,
			SessionRepositoryDetails sessionRepositoryDetails = null)
		{
		    // Only this flag decides whether the finally block closes the session. It is set just
		    // before StartRollbackSession, so the close is tried even if starting fails, but not
		    // if building the session throws.
		    bool sessionAllowed = false;
		    // A new GUID per call is both the session's instance id and the key used to close the
		    // session.
		    var instanceId = Guid.NewGuid().ToString();
		    closeSessionError = "";
		    error = false;
			errorCode = "";

			// The proxy fills reason by ref, and it is read only when the start fails, to pick out
			// expired offsite credentials.
			DisallowStartSessionReason reason = default(DisallowStartSessionReason);
			try
            {
                try
                {
                    // The session has DateTime.MaxValue as its date and starts InProgress, built
                    // from the token and account id that OpenConnection obtained.
                    Session session = new Session(authenticationResult.Token, Session.SessionTypes.Rollback, DateTime.MaxValue, SessionStatus.InProgress, instanceId, authenticationResult.UserAccountId,
                        hostId, Session.ClientTypes.DesktopClient);

                    string vmFriendlyName = "";
                    // The first pair whose key matches vmGuid, ignoring case, gives the friendly
                    // name. With a null list or no match, the name stays empty.
                    if (friendlyNames != null)
                    {
                        foreach (KeyValuePair<string, string> friendlyName in friendlyNames)
                            if (friendlyName.Key.Equals(vmGuid, StringComparison.OrdinalIgnoreCase))
                            {
                                vmFriendlyName = friendlyName.Value;
                                break;
                            }
                    }

                    // The session holds one VM, with operationTimestamp as its first time and
                    // DateTime.MinValue as its second.
                    SessionVm sessionVm = new SessionVm(vmGuid, vmFriendlyName, operationTimestamp, DateTime.MinValue) { HostName = hostName };
                    session.Vms.Add(sessionVm);

                    sessionAllowed = true;

                    var remoteReturn = wanRollbackProxy.StartRollbackSession(connectionDetails, session, ref reason, sessionRepositoryDetails);
				    if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
				    {
					    if (reason == DisallowStartSessionReason.LannotoOffsiteUserCredentialsExpired)
					    {
						    throw new Exception("ALTERR_OFFSITEPROVIDER_006");
					    }
                        throw new Exception("ALTERR_OFFSITEPROVIDER_007|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
				    }

				    // Rollback sets the error and errorCode outputs, and they go straight back to
				    // this method's caller.
				    Rollback(connectionDetails, session, out error, out errorCode);
                }
			    finally
			    {
				    if (sessionAllowed)
				    {
					    // A close that returns a failure does not throw; it is reported as
					    // "<result>: <code>" in closeSessionError. An exception thrown by the
					    // close call itself still reaches the outer catch.
					    var remoteReturn = wanRollbackProxy.CloseRollbackSession(connectionDetails, instanceId);
					    if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
					    {
						    closeSessionError = remoteReturn.ReturnResult + ": " + remoteReturn.ReturnCode;
					    }
                    }
                }
			}
            catch (Exception ex)
            {
				// Every exception from starting, rolling back or closing the session is wrapped
				// under this one code.
				throw new Exception("ALTERR_OFFSITEPROVIDER_105", ex);
			}
		}

		/// <summary>
		///	    Performs the rollback
		/// </summary>
		public void Rollback(ConnectionDetail connectionDetails, Session session, out bool error, out string errorCode)
		{
			error = false;
			errorCode = "";

			bool errorFound;
			// The errorFound flag returned here controls the polling loop below. If it is false,
			// the method returns without polling.
			RemoteReturn remoteReturn = wanRollbackProxy.StartRollbackIfNecessary(connectionDetails, session.Id, out errorFound);
            if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
            {
				throw new Exception("ALTERR_OFFSITEPROVIDER_008|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
			}

            while (errorFound)
            {
                // There is a 20-second pause before each poll, so each pass of the loop takes at
                // least that long.
                Thread.Sleep(20000);

                // PollRollbackStatus updates errorFound, error and errorCode by ref. The loop ends
                // when the proxy sets errorFound to false or returns a failure.
                remoteReturn = wanRollbackProxy.PollRollbackStatus(connectionDetails, session.Id, ref errorFound, ref error, ref errorCode, null, 3, 5000);
                if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
				{
					throw new Exception("ALTERR_OFFSITEPROVIDER_108|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
				}
			}
		}

		/// <summary>
		///	    Performs retention
		/// </summary>
		public void PerformRetention(ConnectionDetail connectionDetails, Host host, VirtualMachineRestoreDetails virtualMachine, DateTime cutoffDate)
		{
			// The VM is identified by system id together with the vm name; neither timestamp is
			// used, so both are set to MinValue.
			var sessionVm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MinValue, DateTime.MinValue);

			// The request is scoped by the host's ClusterId together with the VM.
			var remoteReturn = wanRetentionProxy.PerformRetention(connectionDetails, host.ClusterId, sessionVm, cutoffDate);
			if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
			{
				throw new Exception("ALTERR_OFFSITEPROVIDER_009|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
			}
		}

		/// <summary>
		///	    Deletes a folder
		/// </summary>
		public void DeleteFolder(ConnectionDetail connectionDetails, Host host, VirtualMachineRestoreDetails virtualMachine)
		{
			// Both timestamps are set to DateTime.MaxValue, and the folder is chosen by system id,
			// name and the host's ClusterId.
			var sessionVm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MaxValue, DateTime.MaxValue);

			var remoteReturn = wanRetentionProxy.DeleteFolder(connectionDetails, host.ClusterId, sessionVm);
			if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
			{
				throw new Exception("ALTERR_OFFSITEPROVIDER_010|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
			}
		}

		/// <summary>
		///	    Returns the size of a folder
		/// </summary>
		public long GetFolderSize(ConnectionDetail connectionDetails, Host host, VirtualMachineRestoreDetails virtualMachine)
		{
			long totalFileSize;

			// The VM is built the same way as in DeleteFolder. totalFileSize comes only from the
			// proxy's out parameter.
			var sessionVm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MaxValue, DateTime.MaxValue);

			RemoteReturn remoteReturn = wanRetentionProxy.GetFolderSize(connectionDetails, host.ClusterId, sessionVm, out totalFileSize);
			if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
			{
				throw new Exception("ALTERR_OFFSITEPROVIDER_011|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
			}

			return totalFileSize;
		}

		/// <summary>
		///	    Returns virtual machine restore details
		/// </summary>
		public VirtualMachineRestoreDetails GetVirtualMachineRestoreDetails(ConnectionDetail connectionDetails, Host host, VirtualMachine virtualMachine, DateTime timestamp, TimestampType timestampType)
		{
			VirtualMachineRestoreDetails virtualMachineRestoreDetails;

			// TimestampType decides which slot holds the timestamp. For example, Utc gives
			// (MaxValue, timestamp), and any other type gives (timestamp, MaxValue).
			SessionVm sessionVm = timestampType == TimestampType.Utc ? 
                    new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MaxValue, timestamp) :
                    new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, timestamp, DateTime.MaxValue);

			// Restore details come from the handshake proxy, not the retention proxy. The
			// timestampType is also passed on to it.
			var remoteReturn = wanHandshakeProxy.GetVirtualMachineRestoreDetails(connectionDetails, host.ClusterId, sessionVm, timestampType, out virtualMachineRestoreDetails);
			if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
			{
				throw new Exception("ALTERR_OFFSITEPROVIDER_012|^|" + remoteReturn.ReturnResult + "|^|" + remoteReturn.ReturnCode);
			}

			return virtualMachineRestoreDetails;
		}
	}
}
