/*
 * Defines serializable classes that carry connection, login, licensing, reporting, scheduling,
 * retention, backup-settings and restore or verification requests, with no behaviour beyond
 * default values. Each class is a flat set of properties marked as data members, so values travel
 * by member name and the classes do no parsing or validation of their own. Credentials are reused
 * through SecurityChallengeCredentials, which extends UserLoginCredentials with a decryption key;
 * three request classes create an empty instance of it so callers can fill it in directly.
 * Constructor defaults hold for objects built in code, and VmBackupSettingsUpdateData also
 * reapplies its retention defaults in a deserialization callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Rest
{
    [DataContract]
    public class ConnectionData
    {
        /// <summary>
        /// Starts every new instance at the host name LOCALHOST and port 36014. The port property
        /// is a string, so ToString turns the integer literal into the text "36014". Domain,
        /// Username and Password stay null until they are set.
        /// </summary>
        public ConnectionData()
        {
            ServerAddress = "LOCALHOST";
            ServerPort = 36014.ToString();
        }

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public string ServerPort { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    /// <summary>
    /// Host, machine and location identifiers are all plain strings and are not checked against
    /// each other here.
    /// </summary>
    public class FreeSpaceWizardOperationData
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string VirtualMachineRef { get; set; }

        [DataMember]
        public string HypervisorVirtualMachineSystemId { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        /// <summary>
        /// True: Primary; False: Offsite
        /// </summary>
        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public bool DeleteAll { get; set; }

        /// <summary>
        /// Kept as text alongside CutoffIsUtc; nothing in this class parses it, so its format and
        /// time zone are left to the code that consumes it.
        /// </summary>
        [DataMember]
        public string CutOff { get; set; }

        [DataMember]
        public bool CutoffIsUtc { get; set; }

        [DataMember]
        public string BackupFolderPath { get; set; }

        [DataMember]
        public SecurityChallengeCredentials SecurityChallengeCredentials { get; set; }

        /// <summary>
        /// Creates an empty credentials object so Domain, Username, Password and DecryptionKey can
        /// be set straight away; without this step the property would start as null.
        /// </summary>
        public FreeSpaceWizardOperationData()
        {
            SecurityChallengeCredentials = new SecurityChallengeCredentials();
        }
    }

    [DataContract]
    public class FullTestRestoreOperationData
    {
        [DataMember]
        public string RestoreFromLocationId { get; set; }

        [DataMember]
        public string RestoreBackupVersion { get; set; }

        /// <summary>
        /// Marked obsolete yet still a data member, so payloads that carry it still bind to it.
        /// RestoreOperationData keeps a member of the same name without the obsolete mark.
        /// </summary>
        [DataMember]
        [Obsolete]
        public bool RestoreBackupVersionIsUtc { get; set; }

        [DataMember]
        public string OriginalVirtualMachineName { get; set; }

        [DataMember]
        public bool DisableNicOnRestoredVirtualMachine { get; set; }

        [DataMember]
        public string RestoreToLannotoHostId { get; set; }

        [DataMember]
        public string RestoreToLocation { get; set; }

        [DataMember]
        public string BackupFolderPath { get; set; }

        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }

        /// <summary>
        /// Like the other restore and verification classes, it carries the decryption key as a
        /// plain string next to the operation fields rather than inside a
        /// SecurityChallengeCredentials object.
        /// </summary>
        [DataMember]
        public string DecryptionKey { get; set; }

        [DataMember]
        public string BackupVersionFormat { get; set; }

        [DataMember]
        public string CustomerId { get; set; }
    }

    [DataContract]
    public class LicenseData
    {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string SignedKey { get; set; }
    }

    [DataContract]
    public class PortalAuthenticationData
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string PortalKeyOrUsername { get; set; }

        [DataMember]
        public string PortalPassword { get; set; }

        [DataMember]
        public bool AllowManagement { get; set; }
    }

    [DataContract]
    public class ReportData
    {
        /// <summary>
        /// Filter begins at 0 and GetTopCount at 1 only when this constructor runs. If a serializer
        /// skips it and the payload omits GetTopCount, that member is left at 0 instead.
        /// </summary>
        public ReportData()
        {
            Filter = 0;
            GetTopCount = 1;
        }

        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public string VmDbId { get; set; }

        [DataMember]
        public int Filter { get; set; }

        [DataMember]
        public int GetTopCount { get; set; }

        /// <summary>
        /// The date range is passed as strings and is not parsed or compared here.
        /// </summary>
        [DataMember]
        public string DateTimeFrom { get; set; }

        [DataMember]
        public string DateTimeTo { get; set; }
    }

    [DataContract]
    public class RestoreOperationData
    {
        [DataMember]
        public string RestoreFromLocationId { get; set; }

        [DataMember]
        public string RestoreBackupVersion { get; set; }

        /// <summary>
        /// In this class it is not marked obsolete, unlike its counterpart in
        /// FullTestRestoreOperationData.
        /// </summary>
        [DataMember]
        public bool RestoreBackupVersionIsUtc { get; set; }

        [DataMember]
        public string OriginalVirtualMachineName { get; set; }

        [DataMember]
        public string RestoredVirtualMachineName { get; set; }

        [DataMember]
        public bool DisableNicOnRestoredVirtualMachine { get; set; }

        [DataMember]
        public string RestoreToLannotoHostId { get; set; }

        [DataMember]
        public string RestoreToLocation { get; set; }

        [DataMember]
        public string BackupFolderPath { get; set; }

        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }

        [DataMember]
        public string DecryptionKey { get; set; }

        [DataMember]
        public string BackupVersionFormat { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string LannotoHypervisorRef { get; set; }
    }

    [DataContract]
    public class RetentionPolicyData
    {
        /// <summary>
        /// Same pattern as FreeSpaceWizardOperationData: a non-null credentials object exists from
        /// construction on.
        /// </summary>
        public RetentionPolicyData()
        {
            SecurityChallengeCredentials = new SecurityChallengeCredentials();
        }

        /// <summary>
        /// Held as text, unlike the integer day counts in VmBackupSettingsData, so converting it is
        /// left to the reader.
        /// </summary>
        [DataMember]
        public string RetentionDays { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public string GfsArchivalPolicy { get; set; }

        [DataMember]
        public string GfsArchiveWeekly { get; set; }

        [DataMember]
        public string GfsArchiveMonthly { get; set; }

        [DataMember]
        public string GfsArchiveYearly { get; set; }

        [DataMember]
        public SecurityChallengeCredentials SecurityChallengeCredentials { get; set; }
    }

    [DataContract]
    public class ScheduleBackupData
    {
        [DataMember]
        public string DayOfMonth { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool FollowWithOffsite { get; set; }

        /// <summary>
        /// Neither day list is created by this class, so each stays null until it is assigned or
        /// read from a payload.
        /// </summary>
        [DataMember]
        public List<string> PrimaryDays { get; set; }

        [DataMember]
        public string ScheduleType { get; set; }

        [DataMember]
        public List<string> SecondaryDays { get; set; }

        [DataMember]
        public bool SecondaryMonthly { get; set; }

        [DataMember]
        public string StartTime { get; set; }
    }

    /// <summary>
    /// Adds DecryptionKey to the inherited Domain, Username and Password. The base class has its
    /// own DataContract, so its three members are serialized together with this one.
    /// </summary>
    [DataContract]
    public class SecurityChallengeCredentials : UserLoginCredentials
    {
        [DataMember]
        public string DecryptionKey { get; set; }
    }

    /// <summary>
    /// Holds the same credential fields as UserLoginCredentials, but as its own flat members rather
    /// than by inheritance.
    /// </summary>
    [DataContract]
    public class SeedToDiskData
    {
        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Domain { get; set; }
    }

    [DataContract]
    public class UserLoginCredentials
    {
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    [DataContract]
    public class VerificationOperationData
    {
        [DataMember]
        public string VerificationLocationId { get; set; }

        [DataMember]
        public string VerificationBackupVersion { get; set; }

        [DataMember]
        [Obsolete]
        public bool VerificationBackupVersionIsUtc { get; set; }

        [DataMember]
        public string VerificationLannotoHostId { get; set; }

        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string DecryptionKey { get; set; }

        [DataMember]
        public string BackupFolderPath { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string BackupVersionFormat { get; set; }
    }

    [DataContract]
    public class VmBackupSettingsData
    {
        /// <summary>
        /// Defaults used by the constructor below. VmBackupSettingsUpdateData declares its own pair
        /// of retention constants with the same value of 14, so changing one class's defaults
        /// leaves the other's unchanged.
        /// </summary>
        public const int DefaultRetentionDays = 14;
        public const int DefaultSecondaryRetentionDays = 14;
        public const int DefaultReverseDeltaResetCount = 30;

        /// <summary>
        /// These values apply only when this constructor runs. No deserialization callback restores
        /// them, so a deserialized instance keeps them only if the serializer runs the constructor
        /// or the payload carries each member.
        /// </summary>
        public VmBackupSettingsData()
        {
            ReverseDelta = DefaultReverseDeltaResetCount;
            UseCompression = true;
            UseEncryption = false;
            ExcludeIsos = true;
            ApplicationConsistent = true;
            BackupLocationRetentionPolicyInDays = DefaultRetentionDays;
            OffsiteLocationRetentionPolicyInDays = DefaultSecondaryRetentionDays;
            EnableCbt = false;
            DedupEnabled = true;
        }

        [DataMember]
        public int ReverseDelta { get; set; }

        [DataMember]
        public bool UseCompression { get; set; }

        [DataMember]
        public bool UseEncryption { get; set; }

        [DataMember]
        public bool ExcludeIsos { get; set; }

        [DataMember]
        public bool ApplicationConsistent { get; set; }

        [DataMember]
        public int BackupLocationRetentionPolicyInDays { get; set; }

        [DataMember]
        public int OffsiteLocationRetentionPolicyInDays { get; set; }

        [DataMember]
        public bool EnableCbt { get; set; }

        [DataMember]
        public bool DedupEnabled { get; set; }
    }

    [DataContract]
    public class VmBackupSettingsUpdateData
    {
        public const int DefaultRetentionDays = 14;
        public const int DefaultSecondaryRetentionDays = 14;

        public VmBackupSettingsUpdateData()
        {
            BackupLocationRetentionPolicyInDays = DefaultRetentionDays;
            OffsiteLocationRetentionPolicyInDays = DefaultSecondaryRetentionDays;
            // Guarantees a credentials object for objects built in code; the deserialization
            // callback below does not recreate it.
            this.SecurityChallengeCredentials = new SecurityChallengeCredentials();
        }

        /// <summary>
        /// Runs before the incoming members are read, so any retention value in the payload
        /// replaces these and a missing one stays at 14 even when the constructor is skipped. For
        /// example, a payload holding only BackupLocationRetentionPolicyInDays = 30 yields 30 for
        /// primary and 14 for offsite. SecurityChallengeCredentials is not set here, so it remains
        /// null unless the payload carries it or the constructor ran.
        /// </summary>
        [OnDeserializing]
        private void SetDefaultsOnDeserializing(StreamingContext context)
        {
            BackupLocationRetentionPolicyInDays = DefaultRetentionDays;
            OffsiteLocationRetentionPolicyInDays = DefaultSecondaryRetentionDays;
        }

        [DataMember]
        public int BackupLocationRetentionPolicyInDays { get; set; }

        [DataMember]
        public int OffsiteLocationRetentionPolicyInDays { get; set; }

        [DataMember]
        public SecurityChallengeCredentials SecurityChallengeCredentials { get; set; }
    }
}
