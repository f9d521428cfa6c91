namespace Lannoto.Contracts.Data.MspClient
{
    /// <summary>
    /// Members count up from ConnectionStatus = 0, so AssignLicenseKey is 10 and UnassignLicenseKey
    /// is 11. CreateNewFolder is pinned to 13, which leaves 12 unused, and every later member
    /// counts on from 13: TestHostConnection is 14. Append new events at the end so that existing
    /// numbers stay the same.
    /// </summary>
    public enum MspEventType
    {
        ConnectionStatus,
        JobInstruction,
        InfrastructureUpdate,
        ConfiguredRestoreableDataList,
        VerifyBackupLocation,
        UnconfiguredRestoreableDataList,
        JobErrorMessage,
        VerifyDecryptionKey,
        DirectoryList,
        DriveList,
        AssignLicenseKey,
        UnassignLicenseKey,
        CreateNewFolder = 13,
        TestHostConnection,
        HostAgentUpgrade,
        ActiveModeUpdate,
        Rediscover,
        OperationHistory,
        AbortJob,
        ErrorHistory,
        NotificationServiceOverride,
        AgentMspIntervalsOverride,
        ClearMspData,
        RefreshSplaKeys,
        PushUpdate,
        TestConnectionBackupLocation,
        BackupSettings,
        SetMasterEncryptionKey,
        UpsertBackupLocationPool,
        DeleteBackupLocationPool,
        SetDefaultBackupLocationPool,
        ConfigDownload,
        SetBackupLocationSubscribers,
        ForceTemplateAssignment,
        StartFromScratch,
        UnconfiguredRestorableData,
        PagedConfiguredRestorableData,
        PagedUnconfiguredRestorableData,
        SaveForwardPassword,
        UpdateOffsiteServerIpAndPorts,
        RefreshOffsiteServerAccounts,
        SendStorageReports,
        SwitchUnmanagedOffsiteServerBackupLocationToManaged,
        VmOffsiteCopyLocationsWithStatus,
        SetBackupLocationPoolsBackupPriority,
        SetMultipleOffsiteBackupLocationPoolsEnabledState,
        UpdateTheSoftwareUpdater
    }
}
