namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   using Data;
   using Data.Api.Epm;
   using Data.Manager;

   /// <summary>
   /// Used to control the state of the physical agent (stop or restart)
   /// </summary>
   public interface IEndpointAgentController
   {
      #region Control

      /// <summary>
      /// Stop agent
      /// </summary>
      void Stop();

      /// <summary>
      /// Start agent
      /// </summary>
      void Start();
      #endregion

      #region History

      /// <summary>
      /// Synchronize operation history
      /// </summary>
      void SyncOperationHistory();

      #endregion

      #region Setting

      /// <summary>
      /// Update the latest settings load time
      /// </summary>
      void UpdateLatestSettingsLoadTime();

      /// <summary>
      /// Get connection state. 
      /// </summary>
      /// <returns>Current connection state as recorded by the agent in memory.</returns>
      EpmConnectionState GetLatestEpmConnectionState();

      /// <summary>
      /// Update progress event
      /// </summary>
      /// <param name="jobProgress">The job progress</param>
      void UpdateProgressEvent(JobProgress jobProgress);

      /// <summary>
      /// Update the endpoint settings in the endpoint agent (process)
      /// </summary>
      /// <param name="endpointSettings">Endpoint settings as retreived by the endpoint manager</param>
      void UpdateSettings(FullEndpointSettings endpointSettings);


      /// <summary>
      /// Update the endpoint manager address
      /// </summary>
      /// <param name="endpointManagerAddress">The endpoint manager address</param>
      void SetEndpointManagerAddress(string endpointManagerAddress);

      /// <summary>
      /// Set group label
      /// </summary>
      /// <param name="groupLabel">The group label</param>
      void SetGroupLabel(string groupLabel);

      /// <summary>
      /// Set the backup policy
      /// </summary>
      /// <param name="backupPolicy">The name of the backup policy</param>
      void SetBackupPolicy(string backupPolicy);

      /// <summary>
      /// Clear EPM configuration
      /// </summary>
      void ClearConfig();
      #endregion

      #region Endpoint Enrolment with EPM

      /// <summary>
      /// Conenct to EPM server asynchronously
      /// </summary>
      /// <param name="isManualConnect">Should connect ignore the backup pause flag state</param>
      void ConnectToEndpointManagerAsync(bool isManualConnect = false);

      /// <summary>
      /// Connect to the endpoint manager service and post registration information as configured in the settings
      /// </summary>
      /// <param name="isRegistering">Indicates whether this is a new registration to EPM</param>
      /// <param name="isManualConnect">Should connect ignore the backup pause flag state</param>
      /// <returns>Registration result</returns>
      FailureReason ConnectToEndpointManager(bool isRegistering, bool isManualConnect = false);
      #endregion

      #region Connectivity

      /// <summary>
      /// Test endpoint manager connection
      /// </summary>
      /// <param name="accessKey">The access key</param>
      /// <param name="endpointManagerAddress">The endpoint manager address</param>
      /// <returns>EPM version</returns>
      TestEpmConnResult TestEpmConnection(string accessKey, string endpointManagerAddress);

      /// <summary>
      /// Set connection settings
      /// </summary>
      /// <param name="epmSettings">EPM connection settings</param>
      /// <returns>Whether the settings are valid or not</returns>
      bool SetConnectionSettings(EpmConnSettingsBrief epmSettings);

      #endregion

      #region New endpoint id

      /// <summary>
      /// Resets the endpoint id in the agent config in case the endpoint manager did not recognize it
      /// </summary>
      void ResetEndpointId();
      #endregion

      #region Approval

      /// <summary>
      /// Gets whether the endpoint is approved or not
      /// </summary>
      bool IsEndpointApproved();
      #endregion
   }
}
