/*
 * Declares the contracts that link the attach-config controller, its environment, settings and
 * view. A controller receives an IOperationEnvironment, the shared Model and an IView through its
 * Attach methods. It moves through Stage values with SetStage, and the view is told of each new
 * stage through OnEnterStage. The environment provides paired RENTEVAN and AOS provider factories
 * along with the queries and updates for hosts, backup locations and notification settings.
 * IOperationSettings supplies process names and flags that switch off the UI-closed check, the
 * new-config check and the service stop/start.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    /// <summary>
    /// Shows Error with a setter, so callers can record a failure on the controller as well as read
    /// it.
    /// </summary>
    public interface IController
    {
        void AttachOperationEnvironment(IOperationEnvironment operationEnvironment);
        void AttachModel(Model model);
        void AttachView(IView view);

        IOperationEnvironment OperationEnvironment { get; }
        Model Model { get; }
        void Start();
        void Abort();
        bool IsReady { get; }
        Exception Error { get; set; }
        void SetStage(Stage stage);
        Stage GetCurrentStage();
        void RestartThread();
        void StopLannotoServices();
        /// <summary>
        /// providerFactory is optional. Callers can omit it, and the implementation then receives
        /// null.
        /// </summary>
        void PrepareBackupLocation(BackupLocation location, IProviderFactory providerFactory = null);
        ILogProvider Logger { get; }
        string ProfileMissingMessage { get; }
    }

    /// <summary>
    /// Several members take an isAos flag. This matches the pairing of RENTEVAN and AOS factories
    /// declared here.
    /// </summary>
    public interface IOperationEnvironment
    {
        IProviderFactory RENTEVANProviderFactory { get; }
        IConfigRestoreProviderFactory RENTEVANConfigRestoreProviderFactory { get; }
        IProviderFactory AOSProviderFactory { get; }
        IConfigProvider AOSConfigProvider { get; }
        IConfigRestoreProviderFactory AOSConfigRestoreProviderFactory { get; }
        ILogProvider Logger { get; }
        IOperationSettings Settings { get; }

        bool IsNewInstallation(bool isAos);
        bool IsUiOpen(bool isAos);
        bool IsLannotoFolderExists();
        bool IsLannotoBackupProfileExists();
        bool IsLannotoOffsiteServerProfileExists();
        IEnumerable<HostBase> GetHosts();
        /// <summary>
        /// hosts defaults to null, so callers may call this without a host list.
        /// </summary>
        IEnumerable<HostBase> GetHostsThatNeedHostAddressMapping(IEnumerable<HostBase> hosts = null);
        IList<ConfigBackupLocation> GetConfiguredBackupLocations();
        IList<NotificationSetting> GetNotificationSettingList();
        void UpdateBackupLocation(BackupLocation backupLocation, bool isAos);
        void ResetBackupLocationSharing(BackupLocation backupLocation);
        void ConnectBackupLocationsToNewLocalhost(BackupLocation backupLocation, string newLocalhost);

        void Close();

        /// <summary>
        /// Returns ReplicationHost items, the type that Mappers.ToReplicationHostDei converts.
        /// </summary>
        IEnumerable<ReplicationHost> GetAosHostsThatRequireMapping();
        IConfigProvider AosConfig { get; }
    }

    public interface IOperationSettings
    {
        string UserInterfaceProcessName { get; }
        string OffsiteServerUserInterfaceProcessName { get; }
        bool SuppressCheckUiClosed { get; }
        bool SuppressCheckNewConfig { get; }
        bool SuppressStopAndStartServices { get; }
    }

    // designed to be called by the controller when we enter a new stage of the operation
    // the view can then take the necessary steps to turn on/off visibility of its controls and configure them as necessary
    public interface IView
    {
        void OnEnterStage(Stage stage);
    }
}
