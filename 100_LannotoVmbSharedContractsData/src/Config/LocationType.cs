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
        [EnumMember]
        AzureBlobStorage,
        [EnumMember]
        Aos,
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
        AzureBlob = AzureBlobStorage
    }
}
