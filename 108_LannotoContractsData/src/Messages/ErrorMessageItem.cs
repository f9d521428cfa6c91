using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Contracts.Data.Messages
{
    /// <summary>
    /// One message line: a resource key or raw text plus its format parameters.
    /// </summary>
    [DataContract]
    public class ErrorMessageItem : IRenderableAsProperties
    {
        #region properties

        [DataMember]
        public bool SystemError { get; set; }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public List<string> ErrorParameters { get; set; }

        [DataMember]
        public bool TopLevelItem { get; set; }

        [DataMember]
        public string ErrorInfoType { get; set; }

        #endregion properties

        #region methods

        /// <summary>
        /// A null parameter list becomes empty so Clone and renderers can enumerate it without
        /// checks.
        /// </summary>
        public ErrorMessageItem(string errorCode, bool systemError = false, List<string> errorParameters = null, string errorInfoType = null)
        {
            ErrorCode = errorCode;
            SystemError = systemError;
            ErrorParameters = errorParameters ?? new List<string>();
            TopLevelItem = false;
            ErrorInfoType = errorInfoType;
        }

        public ErrorMessageItem Clone()
        {
            // ToList copies the parameters so the clone does not share the list.
            return new ErrorMessageItem(ErrorCode, SystemError, ErrorParameters.ToList(), ErrorInfoType)
            {
                TopLevelItem = TopLevelItem,
            };
        }

        /// <summary>
        /// This item alone, as the list a failed service return carries (the engine, 221).
        /// </summary>
        public List<ErrorMessageItem> AsList()
        {
            return new List<ErrorMessageItem> { this };
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props["SystemError"] = SystemError;
            props["ErrorCode"] = ErrorCode;
            props["ErrorParameters"] = ErrorParameters;
            props["TopLevelItem"] = TopLevelItem;
            props["ErrorInfoType"] = ErrorInfoType;
        }

        #endregion methods
    }

    #region enums
    /// <summary>
    /// Values are serialized as numbers; the gap before 50 keeps later types apart, and existing
    /// values must not be renumbered.
    /// </summary>
    public enum ErrorMessageOperationType
    {
        Default = 0,
        BackupError,
        RestoreError,
        OffsiteCopyError,
        OffsiteRestoreError,
        RetentionError,
        RollbackError,
        VerificationError,
        RemoteExecutorError,
        WcfCommunicationError,
        DedupRebuildError,
        InstantBootError,
        ReverseSeedError,
        SeedImportError,
        DataVerificationError,
        RdfOptimizationError,
        DiskRestoreError,
        HostDisconnectedError,
        ConfigBackupError,
        ReplicationError,
        ReplicationImportError,
        AOSConfigBackupError,
        ReplicationBootError = 50,
        ReplicationMakeLiveError = 51,
        ReplicationSwitchOffError = 52,
        Esx = 53,
        EnterpriseDistributeUpdate = 54,
        Repair = 55,
        FreeSpace = 56,
        StoreCreation = 57,
        Backup_Unknown = 58,
        VmReplicationManager_ReplicationBootStatus = 59,
        VmReplicationManager_HaltBootedVmCmd = 60,
        VmReplicationManager_DeleteBootedVmCmd = 61,
        InstallAgent = 62,
        // The job handler's (281) names: replication and backup errors, and errors of no
        // particular operation.
        Replicate = ReplicationError,
        Backup = BackupError,
        Unknown = Default,
        Other = Default,
        JOB = Default,
        // The instant boot manager's (217) name for errors while starting an instant boot.
        StartInstantBoot = InstantBootError,
        // The offsite server library's (264) names (aliases where an operation's error type exists).
        None = Default,
        BackupOperation = BackupError,
        ConfigBackup = ConfigBackupError,
        OffsiteCopy = OffsiteCopyError,
        VMOffsiteBackup = OffsiteCopyError,
        Replication = ReplicationError,
        Restore = RestoreError,
        Retention = RetentionError,
        Aborted = 63,
        BareMetalBackup = 64,
        Cancelled = 65,
        CloudSeedImport = 66,
        Copy = 67,
        RefreshCbt = 68,
        ReplicationSeedExportMs = 69,
        Snapshot = 70,
        // The Hyper-V RCT backup controller's (254) name for errors while backing up a file.
        FileBackup = BackupError,
        // Appended for the engine (221), which names them.
        ResetSquareCrescentEula = 71,
        // Errors of no job: the host connection and the licence (the engine's error grid shows no VM name for them).
        HostConnectivity = 72,
        Licensing = 73
    }
    #endregion enums

}
