namespace Lannoto.Providers.Controllers.Helpers
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Threading;
  using Contracts.BackupServer.Data.Protocol;
  using Contracts.BackupServer.Interfaces.Helpers;
  using Contracts.BackupServer.Interfaces.Proxies;
  using Contracts.Data.BackupData;
  using Contracts.Data.Config;
  using Contracts.Data.DataTransfer;
  using Contracts.Interfaces.Logging;

  /// <summary>
  /// Handles Rollback and Retention.
  /// </summary>
  /// <remarks>
  /// Used on the Controller to connect to an Offsite Repository, in order to 
  /// perform Rollback and Retention.
  /// </remarks>
  public class OffsiteProvider : IOffsiteProvider
  {
    /// <summary>
    /// ILogProvider instance
    /// </summary>
    private readonly ILogProvider logProvider;

    /// <summary>
    /// IWanRollbackProxy instance
    /// </summary>
    private readonly IWanRollbackProxy wanRollbackProxy;

    /// <summary>
    /// IWanHandshakeProxy instance
    /// </summary>
    private readonly IWanHandshakeProxy wanHandshakeProxy;

    /// <summary>
    /// IWanRetentionProxy instance
    /// </summary>
    private readonly IWanRetentionProxy wanRetentionProxy;

    /// <summary>
    /// Initializes a new instance of the <see cref="OffsiteProvider"/> class.
    /// </summary>
    /// <param name="wanHandshakeProxy">The WAN handshake proxy.</param>
    /// <param name="wanRollbackProxy">The WAN rollback proxy.</param>
    /// <param name="wanRetentionProxy">The WAN retention proxy.</param>
    /// <param name="logProvider">The log provider.</param>
    public OffsiteProvider(IWanHandshakeProxy wanHandshakeProxy, IWanRollbackProxy wanRollbackProxy, IWanRetentionProxy wanRetentionProxy, ILogProvider logProvider = null)
    {
      this.wanHandshakeProxy = wanHandshakeProxy;
      this.wanRollbackProxy = wanRollbackProxy;
      this.wanRetentionProxy = wanRetentionProxy;
      // With no log provider given, a BlankLogProvider is used, so logProvider is never null.
      this.logProvider = logProvider ?? new BlankLogProvider();
    }

    /// <summary>
    /// Gets the connection details.
    /// </summary>
    /// <param name="backupLocation">The backup location.</param>
    /// <returns>The connection details.</returns>
    public ConnectionDetail GetConnectionDetails(ServerBackupLocation backupLocation)
    {
      try
      {
        return new ConnectionDetail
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
      }
      catch (Exception ex)
      {
        // A null location or credential ends up here as a NullReferenceException wrapped in
        // ALTERR_OFFSITEPROVIDER_001.
        throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_001, ex);
      }
    }

    /// <summary>
    /// Opens a connection to offsite repository and validates the protocol.
    /// </summary>
    /// <param name="connectionDetail">The connection details.</param>
    /// <returns>The authentication result.</returns>
    public AuthenticationResult OpenConnection(ConnectionDetail connectionDetail)
    {
      try
      {
        string serverVersion;

        RemoteReturn connectionValidationResult = this.wanHandshakeProxy.OpenConnection(connectionDetail, this.wanHandshakeProxy.ProtocolVersion, out serverVersion);
        // A timeout is checked first so it gets its own error code rather than the generic
        // ALTERR_OFFSITEPROVIDER_003.
        if (connectionValidationResult.ReturnResult == RemoteReturnResult.TimeoutExceeded)
        {
          throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_002);
        }

        if (connectionValidationResult.ReturnResult != RemoteReturnResult.Success)
        {
          // last chance for agent protocol version mismatch
          if (connectionValidationResult.ReturnCode == ErrorConstants.ALTERR_WANHANDSHAKEPROXY_003)
          {
            throw new Exception(ErrorConstants.ALTERR_WANHANDSHAKEPROXY_003);
          }

          if (connectionValidationResult.ReturnCode == ErrorConstants.ALTERR_WANHANDSHAKEPROXY_004)
          {
            throw new Exception(ErrorConstants.ALTERR_WANHANDSHAKEPROXY_004);
          }

          // Error text uses "|^|" as a field separator: code, result, then return code. The other
          // failure messages in this class follow the same format.
          throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_003 + "|^|" + connectionValidationResult.ReturnResult + "|^|" + connectionValidationResult.ReturnCode);
        }

        // Authentication runs only after the handshake has returned Success. Timeouts and protocol
        // mismatches throw before any credentials are sent.
        AuthenticationResult authenticationResult = this.wanHandshakeProxy.Authenticate(connectionDetail);

        if (authenticationResult.Authenticated)
        {
          connectionDetail.AuthToken = authenticationResult.Token;
          connectionDetail.UserAccountId = authenticationResult.UserAccountId;

          // After authentication the token replaces the user's credentials, so every later call
          // made with this ConnectionDetail signs in as the fixed token user with the token as
          // password. The ConnectionDetail is changed in place, and the original password is no
          // longer held in it.
          connectionDetail.UserName = "LannotoAbsTokenUser0001";
          connectionDetail.Password = authenticationResult.Token;
        }
        else
        {
          throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_004);
        }

        return authenticationResult;
      }
      catch (Exception ex)
      {
        // Every failure, including the specific codes thrown above, comes out as
        // ALTERR_OFFSITEPROVIDER_005 with the specific exception as InnerException.
        throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_005, ex);
      }
    }

    /// <summary>
    /// Performs rollback.
    /// </summary>
    /// <param name="vmGuid">The VM GUID.</param>
    /// <param name="connectionDetails">The repository connection details.</param>
    /// <param name="authenticationResult">The authentication result.</param>
    /// <param name="operationTimestamp">The operation timestamp.</param>
    /// <param name="hostId">The host id of the vm to roll back.</param>
    /// <param name="hostName">The host name of the vm to roll back</param>
    /// <param name="error">Has there been an error while performing the command.</param>
    /// <param name="errorCode">The error code if there is one.</param>
    /// <param name="closeSessionError">If there is an error while closing the session, set it here.</param>
    /// <param name="friendlyNames">List of all GUID to friendly name maps.</param>
    /// <param name="sessionRepositoryDetails">  The session Repository Details. </param>
    public void PerformRollback(string vmGuid, ConnectionDetail connectionDetails, AuthenticationResult authenticationResult, DateTime operationTimestamp, string hostId, string hostName, out bool error, out string errorCode, out string closeSessionError, IList<KeyValuePair<string, string>> friendlyNames = null, 
      SessionRepositoryDetails sessionRepositoryDetails = null)
    {
      bool startSessionSuccess = false;
      // A fresh GUID is used for each call. The same id is used to start, poll and close this one
      // session.
      string sessionId = Guid.NewGuid().ToString();
      closeSessionError = "";
      error = false;
      errorCode = "";

      try
      {
        // DateTime.MaxValue is passed as the session's time value, and the session starts as
        // Pending.
        Session session = new Session(
          authenticationResult.Token,
          Session.SessionTypes.RollbackSession, 
          DateTime.MaxValue,
          SessionStatus.Pending,
          sessionId,
          authenticationResult.UserAccountId,
          hostId,
          Session.ClientTypes.Offsite);
        string friendlyName = "";
        // The first key that matches vmGuid, ignoring case, wins. When there is no list or no
        // match, the friendly name stays empty.
        if (friendlyNames != null)
        {
          foreach (KeyValuePair<string, string> pair in friendlyNames)
          {
            if (pair.Key.Equals(vmGuid, StringComparison.OrdinalIgnoreCase))
            {
              friendlyName = pair.Value;
              break;
            }
          }
        }

        // The desired timestamp is operationTimestamp. The second time slot is left at
        // DateTime.MinValue.
        SessionVm sessionVm = new SessionVm(vmGuid, friendlyName, operationTimestamp, DateTime.MinValue) { HostName = hostName };

        session.Vms.Add(sessionVm);

        // Set before StartRollbackSession, not after, so the finally block tries to close the
        // session even when the start call fails or throws. The close happens whenever building
        // the Session and SessionVm succeeded.
        startSessionSuccess = true;
        
        DisallowStartSessionReason reason;

        RemoteReturn result = this.wanRollbackProxy.StartRollbackSession(connectionDetails, session, out reason, sessionRepositoryDetails);

        if (result.ReturnResult != RemoteReturnResult.Success)
        {
					// A session already in progress on the repository gets its own error code so
					// callers can tell it apart from other start failures.
					if (reason == DisallowStartSessionReason.ExistingSessionForUserHost)
					{
						throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_006);
					}

					throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_007 + "|^|" + result.ReturnResult + "|^|" + result.ReturnCode);
        }
        // Runs only after the start call succeeded, so the poll loop always works on a session the
        // repository has accepted. Any exception it throws is wrapped as
        // ALTERR_OFFSITEPROVIDER_105, and the finally block still closes the session.
        this.Rollback(connectionDetails, session, out error, out errorCode);
      }
      catch (Exception ex)
      {
        throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_105, ex);
      }
      finally
      {
        // CloseRollbackSession failures do not throw; they are reported through closeSessionError
        // as "ReturnResult: ReturnCode". That keeps a close failure from replacing an exception
        // already in flight from the try block.
        if (startSessionSuccess)
        {
          RemoteReturn result = this.wanRollbackProxy.CloseRollbackSession(connectionDetails, sessionId);
          if (result.ReturnResult != RemoteReturnResult.Success)
          {
            closeSessionError = result.ReturnResult + ": " + result.ReturnCode;
          }
        }
      }
    }

    /// <summary>
    /// Performs rollback.
    /// </summary>
    /// <param name="connectionDetails">The repository connection details.</param>
    /// <param name="session">The session.</param>
    /// <param name="error">Has there been an error while performing the command.</param>
    /// <param name="errorCode">The error code if there is one.</param>
    public void Rollback(ConnectionDetail connectionDetails, Session session, out bool error, out string errorCode)
    {
      error = false;
      errorCode = "";
      bool processing;
      // If processing comes back false, nothing was left to run and the method returns with error
      // false and errorCode empty.
      RemoteReturn result = this.wanRollbackProxy.StartRollbackIfNecessary(connectionDetails, session.Id, out processing);

      if (result.ReturnResult != RemoteReturnResult.Success)
      {
        throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_008 + "|^|" + result.ReturnResult + "|^|" + result.ReturnCode);
      }

			// The loop has no overall timeout or attempt limit. It ends only when the repository
			// reports processing == false or a poll call fails. Each pass waits 20 seconds, so a
			// rollback that runs for 10 minutes takes about 30 polls.
			while (processing)
			{
				// The sleep comes before the first poll because StartRollbackIfNecessary has just
				// reported that work is still running.
				Thread.Sleep(20000);
				result = this.wanRollbackProxy.PollRollbackStatus(
				  connectionDetails,
				  session.Id,
				  out processing,
				  out error,
				  out errorCode);

				if (result.ReturnResult != RemoteReturnResult.Success)
				{
					throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_108 + "|^|" + result.ReturnResult + "|^|" + result.ReturnCode);
				}
			}
    }

		/// <summary>
		/// Performs retention on the specified backend location.
		/// </summary>
		/// <param name="connectionDetails">Connection details.</param>
		/// <param name="host">The host.</param>
		/// <param name="virtualMachine">The virtual machine.</param>
		/// <param name="cutoffDate">The cutoff date.</param>
		public void PerformRetention(ConnectionDetail connectionDetails, Host host, VirtualMachineRestoreDetails virtualMachine, DateTime cutoffDate)
		{
			// Retention passes the virtual machine name in the name slot, as DeleteFolder and
			// GetFolderSize do. Both timestamps are MinValue, so
			// only cutoffDate limits what is kept.
			SessionVm sessionVm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MinValue, DateTime.MinValue);

			RemoteReturn result = this.wanRetentionProxy.PerformRetention(connectionDetails, host.ClusterId, sessionVm, cutoffDate);
			  
			if (result.ReturnResult != RemoteReturnResult.Success)
      {
				throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_009 + "|^|" + result.ReturnResult + "|^|" + result.ReturnCode);
      }
		}

    /// <summary>
    /// Deletes the folder.
    /// </summary>
    /// <param name="connectionDetails">The connection details.</param>
    /// <param name="host">The host.</param>
    /// <param name="virtualMachine">The virtual machine.</param>
    public void DeleteFolder(ConnectionDetail connectionDetails, Host host, VirtualMachineRestoreDetails virtualMachine)
    {
      SessionVm sessionVm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MaxValue, DateTime.MaxValue);
      RemoteReturn result = this.wanRetentionProxy.DeleteFolder(connectionDetails, host.ClusterId, sessionVm);

      if (result.ReturnResult != RemoteReturnResult.Success)
      {
        throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_010 + "|^|" + result.ReturnResult + "|^|" + result.ReturnCode);
      }
    }

    /// <summary>
    /// Gets the size of the folder.
    /// </summary>
    /// <param name="connectionDetails">The connection details.</param>
    /// <param name="host">The host.</param>
    /// <param name="virtualMachine">The virtual machine.</param>
    /// <returns>The folder size.</returns>
    public long GetFolderSize(ConnectionDetail connectionDetails, Host host, VirtualMachineRestoreDetails virtualMachine)
    {
      long folderSize;

      SessionVm sessionVm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MaxValue, DateTime.MaxValue);
      RemoteReturn result = this.wanRetentionProxy.GetFolderSize(connectionDetails, host.ClusterId, sessionVm, out folderSize);

      if (result.ReturnResult != RemoteReturnResult.Success)
      {
        throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_011 + "|^|" + result.ReturnResult + "|^|" + result.ReturnCode);
      }

      return folderSize;
    }

    /// <summary>
    /// Gets the virtual machine restore details on the specified backend location.
    /// </summary>
    /// <param name="connectionDetails">The connection details.</param>
    /// <param name="host">The host.</param>
    /// <param name="virtualMachine">The virtual machine.</param>
    /// <param name="timestamp">The timestamp to get the details for.</param>
    /// <param name="timestampType">Type of the timestamp.</param>
    /// <returns>The virtual machine restore details.</returns>
    public VirtualMachineRestoreDetails GetVirtualMachineRestoreDetails(ConnectionDetail connectionDetails, Host host, VirtualMachine virtualMachine, DateTime timestamp, TimestampType timestampType)
    {
      VirtualMachineRestoreDetails virtualMachineRestoreDetails;
      SessionVm sessionVm; 
      // DesiredTimestamp puts the timestamp in the fourth SessionVm argument and MaxValue in the
      // third. Any other type swaps them, so the unused slot always holds MaxValue.
      if (timestampType == TimestampType.VersionTimestamp)
      {
        sessionVm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, DateTime.MaxValue, timestamp);
      }
      else
      {
        sessionVm = new SessionVm(virtualMachine.VirtualMachineSystemId, virtualMachine.VirtualMachineName, timestamp, DateTime.MaxValue);
      }

      RemoteReturn result = this.wanHandshakeProxy.GetVirtualMachineRestoreDetails(connectionDetails, host.ClusterId, sessionVm, timestampType, out virtualMachineRestoreDetails);

      if (result.ReturnResult != RemoteReturnResult.Success)
      {
        throw new Exception(ErrorConstants.ALTERR_OFFSITEPROVIDER_012 + "|^|" + result.ReturnResult + "|^|" + result.ReturnCode);
      }

      return virtualMachineRestoreDetails;
    }
  }
}
