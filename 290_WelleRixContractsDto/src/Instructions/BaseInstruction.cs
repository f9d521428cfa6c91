/*
 * Common base for the instruction DTOs in this namespace. It carries a type tag, which subclasses
 * set in their constructors, and a random salt for each instance. The base constructor runs before
 * the subclass body, so each new instance gets its salt first and then its tag. The KnownType list
 * lets data-contract serialization rebuild a value declared as BaseInstruction as one of the
 * listed subclasses.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    // Data-contract serialization resolves a subclass in place of BaseInstruction only if it knows
    // that type. A new instruction that travels as BaseInstruction needs its own entry here, or
    // some other way of being made known.
    [Serializable]
    [DataContract]
    [KnownType(typeof(JobInstruction))]
    [KnownType(typeof(BackupJobInstruction))]
    [KnownType(typeof(OffsiteCopyJobInstruction))]
    [KnownType(typeof(RestoreJobInstruction))]
    [KnownType(typeof(OffsiteRestoreJobInstruction))]
    [KnownType(typeof(SeedToDiskJobInstruction))]
    [KnownType(typeof(InfrastructureUpdateInstruction))]
    [KnownType(typeof(ConfiguredRestorableDataInstruction))]
    [KnownType(typeof(UnconfiguredRestorableDataInstruction))]
    [KnownType(typeof(VerifyBackupLocationInstruction))]
    [KnownType(typeof(JobErrorMessageInstruction))]
    [KnownType(typeof(VerifyDecryptionKeyInstruction))]
    [KnownType(typeof(DirectoryListInstruction))]
    [KnownType(typeof(DriveListInstruction))]
    [KnownType(typeof(AssignLicenseKeyInstruction))]
    [KnownType(typeof(CreateNewFolderInstruction))]
    [KnownType(typeof(ActiveModeUpdateInstruction))]
    [KnownType(typeof(RediscoverInstruction))]
    [KnownType(typeof(OperationHistoryInstruction))]
    [KnownType(typeof(NotificationServiceOverrideInstruction))]
    [KnownType(typeof(AgentMspIntervalsInstruction))]
    [KnownType(typeof(ClearMspDataInstruction))]
    [KnownType(typeof(PushUpdateInstruction))]
    [KnownType(typeof(ConfigDownloadInstruction))]
    [KnownType(typeof(TestConnectionBackupLocationInstruction))]
    [KnownType(typeof(BackupSettingsInstruction))]
    [KnownType(typeof(SetMasterEncryptionKeyInstruction))]
    [KnownType(typeof(BackupLocationPoolInstruction))]
    [KnownType(typeof(SetDefaultBackupLocationPoolInstruction))]
    [KnownType(typeof(DeleteBackupLocationPoolInstruction))]
    [KnownType(typeof(SetBackupLocationSubscribersInstruction))]
    [KnownType(typeof(PagedConfiguredRestorableDataInstruction))]
    [KnownType(typeof(PagedUnconfiguredRestorableDataInstruction))]
    [KnownType(typeof(RequestAccountPasswordInstruction))]
    [KnownType(typeof(ForwardPasswordInstruction))]
    [KnownType(typeof(UpdateOffsiteServerIpAndPortsInstruction))]
    [KnownType(typeof(RefreshOffsiteServerAccountsInstruction))]
    [KnownType(typeof(SendStorageReportInstruction))]
    [KnownType(typeof(SwitchUnmanagedOffsiteServerBackupLocationToManagedInstruction))]
    [KnownType(typeof(GetAllOffsiteServerAccountsInstruction))]
    [KnownType(typeof(VerifyOffsiteServerAccountPasswordInstruction))]
    [KnownType(typeof(SwitchUnmanagedOffsiteServerAccountToManagedInstruction))]
    [KnownType(typeof(Office365ActivityInstruction))]
    public class BaseInstruction
    {
        // Each construction draws a fresh Guid string. Two instances built with equal fields
        // therefore still differ in PayloadSalt, and so in their serialized form.
        public BaseInstruction() => PayloadSalt = Guid.NewGuid().ToString();

        [DataMember]
        public string PayloadSalt { get; set; }

        // Subclasses assign this in their constructors. A class that doesn't leaves it at the
        // enum's default value unless the sender sets it.
        [DataMember]
        public InstructionType InstructionType { get; set; }
    }
}
