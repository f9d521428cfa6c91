/*
 * Contracts for a staged attach-config workflow. Stage lists the working steps, followed by the
 * end states Aborted, Error and Final. IController brings together an IOperationEnvironment, a
 * Model and an IView, and exposes starting, aborting and stage control. IOperationEnvironment
 * gives access to the provider factories, hosts, dedup service id, backup locations and
 * notification settings for the RENTEVAN and AOS sides. IOperationSettings carries UI process
 * names and switches that skip certain steps.
 */
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Config;
using System;
using System.Collections.Generic;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    /// <summary>
    /// Members take implicit integer values from 0 in declaration order. Inserting or reordering a
    /// member renumbers every member after it, which matters wherever a Stage is stored or compared
    /// as a number.
    /// </summary>
    public enum Stage
    {
        Initial,
        InitialValidation,
        Welcome,
        CheckUiClosed,
        StopServices,
        GetDestDedupServiceId,
        PopulateAttachConfigParams,
        PopulateRENTEVANConfigBackupVersion,
        RestoreRENTEVANConfig,
        CheckFixHostsRequired,
        RequestSourceLocalhostIp,
        FixHosts,
        FixNewLocalhost,
        GetSourceDedupServiceId,
        FixDestDedupServiceId,
        DiscoverBackupLocations,
        ConnectBackupLocations,
        FixBackupLocationHostLinks,
        RequestNetworkBackupLocationCredentials,
        PopulateAOSConfigBackupVersion,
        RestoreAOSConfig,
        CheckIfConfigBackupsExist,
        PopulateInstallations,
        SelectInstallation,
        GetCurrentLocalhost,
        ConfigRestoreDbFlagSetup,
        DiscoverNotificationSettings,
        FixNotificationSettings,
        FixAosCmcUserAccountPassword,
        FixAttachConfigRestorePassword,
        FixMasterEncryptionKey,

        /// <summary>
        /// The end states come after all the working stages, so they hold the highest values.
        /// </summary>
        Aborted,
        Error,
        Final
    }

    public enum BackupLocationType
    {
        Primary,
        Secondary
    }

    public interface IController
    {
        /// <summary>
        /// A controller takes its environment, model and view through these three attach calls. The
        /// matching getters below return the environment and the model.
        /// </summary>
        void AttachOperationEnvironment(IOperationEnvironment operationEnvironment);
        void AttachModel(Model model);
        void AttachView(IView view);
        IOperationEnvironment OperationEnvironment { get;  }
        Model Model { get;  }
        void Start();
        void Abort();
        bool IsReady { get;  }
        /// <summary>
        /// Error is settable as well as readable, so code other than the controller can record a
        /// failure here.
        /// </summary>
        Exception Error { get; set; }
        void SetStage(Stage stage);
        Stage GetCurrentStage();
        void RestartThread();
        void StopLannotoServices();
        /// <summary>
        /// providerFactory defaults to null when the caller does not pass one.
        /// </summary>
        void PrepareBackupLocation(BackupLocation location, IProviderFactory providerFactory = null);
        ILogProvider Logger { get; }
        string ProfileMissingMessage { get; }
    }

    public interface IView
    {
        void OnEnterStage(Stage stage);
    }

    public interface IOperationEnvironment
    {
        IProviderFactory RENTEVANProviderFactory { get; }
        IConfigRestoreProviderFactory RENTEVANConfigRestoreProviderFactory { get; }

        IProviderFactory AOSProviderFactory { get; }
        IConfigProvider AOSConfigProvider { get; }
        IConfigRestoreProviderFactory AOSConfigRestoreProviderFactory { get; }

        ILogProvider Logger { get; }
        IOperationSettings Settings { get; }

        /// <summary>
        /// isAos chooses between the AOS side and the RENTEVAN side, in the same way as the paired
        /// factory properties above.
        /// </summary>
        bool IsNewInstallation(bool isAos);
        bool IsUiOpen(bool isAos);
        bool IsLannotoFolderExists();
        bool IsLannotoBackupProfileExists();
        bool IsLannotoOffsiteServerProfileExists();

        IEnumerable<Host> GetHosts();
        /// <summary>
        /// hosts is optional and defaults to null when not supplied.
        /// </summary>
        IEnumerable<Host> GetHostsThatNeedHostAddressMapping(IEnumerable<Host> hosts = null);
        /// <summary>
        /// The optional configDetailsPath defaults to null. The getter and the setter below both
        /// accept it.
        /// </summary>
        string GetDedupServiceId(string configDetailsPath = null);
        void SetDedupServiceId(string newDedupServiceId, string configDetailsPath = null);
        IList<ConfigBackupLocation> GetConfiguredBackupLocations();
        IList<NotificationSetting> GetNotificationSettingList();
        void UpdateBackupLocation(BackupLocation backupLocation, bool isAos);
        void ResetBackupLocationSharing(BackupLocation backupLocation);
        void ConnectBackupLocationsToNewLocalhost(BackupLocation backupLocation, string newLocalhost);

        void Close();

        IConfigContext AosConfig { get; }

        IEnumerable<ReplicationHost> GetAosHostsThatRequireMapping();
    }

    public interface IOperationSettings
    {
        string UserInterfaceProcessName { get; }
        string OffsiteServerUserInterfaceProcessName { get; }
        /// <summary>
        /// Each Suppress flag is a boolean switch for the check or step named in its property name.
        /// </summary>
        bool SuppressCheckUiClosed { get; }
        bool SuppressCheckNewConfig { get; }
        bool SuppressStopAndStartServices { get; }
    }
}
