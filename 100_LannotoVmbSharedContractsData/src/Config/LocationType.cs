using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// Unknown is value 0; S3 comes last so earlier stored values stay valid.
    /// </summary>
    [DataContract]
    public enum LocationType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Local,
        [EnumMember]
        Network,
        [EnumMember]
        Server,
        [EnumMember]
        DriveRotation,
        [EnumMember]
        Cloud,
        [EnumMember]
        DataStore,
        [EnumMember]
        S3,
        [EnumMember]
        PrimaryReplication,
        [EnumMember]
        ReplicationMirror,
        [EnumMember]
        WelleRixStorage,
        // The Azure blob location (CloudBackupLocation) under the name its readers use.
        AzureBlobStorage = Cloud,
        [EnumMember]
        Aos = 12,
        [EnumMember]
        AosPure,
        [EnumMember]
        Onsite,
        [EnumMember]
        Offsite,
        [EnumMember]
        BackupAgentDisk,
        [EnumMember]
        Tape,
        [EnumMember]
        SingleDisk,
        // Appended for the MSP client (294), which names them.
        [EnumMember] AzureDatacenter,
        [EnumMember] LocalDrive,
        [EnumMember] LannotoDestination,
        [EnumMember] Undefined,
        // Appended for the backup data restore locator (218), which accepts a Data Domain
        // location; no location class sets it yet.
        [EnumMember] DataDomain,
        // The config sync's (168) upper-case name for a network location.
        NETWORK = Network,
        // The names an older profile database stores, which the profile migration (156) parses.
        FixedDrive = Local,
        Unc = Network,
        LannotoServer = Server,
        AzureBlob = AzureBlobStorage,
        // The offsite server library's (264) names.
        local = Local,
        network = Network,
        // A SAN location, which the offsite server library (264) names.
        [EnumMember] San = 24,
        // Appended for the engine (221), which names them.
        [EnumMember] CloudIntegration = 25,
        [EnumMember] DropboxAccount = 26,
        [EnumMember] HybridStore = 27,
        [EnumMember] CloudDataEssentialsPrimary = 28,
        [EnumMember] CloudImmutable = 29,
        [EnumMember] ImmutableLocationSbl = 30,
        [EnumMember] Ftp = 31,
        [EnumMember] RenvaNorCloud = 32,
        [EnumMember] SecureLocal = 33,
        [EnumMember] SecureLocalBackupCopy = 34,
        [EnumMember] LannotoAzureCloud = 35,
        [EnumMember] Other = 36,
        [EnumMember] InfinidatCloudSnapshot = 37,
        // The QA console (165): a restore source in a cloud backup agent's account (value chosen in this build).
        [EnumMember] CloudBackupAgent = 38
    }
}
