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
        SingleDisk
    }
}
