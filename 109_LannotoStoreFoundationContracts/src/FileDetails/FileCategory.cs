using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Contracts.FileDetails
{
    /// <summary>
    /// The numeric values are serialized through DataContract and stored as a byte, so existing
    /// values must never be renumbered or reused. New members need unused numbers.
    /// </summary>
    [DataContract]
    public enum FileCategory : byte
    {
        /// <summary>
        /// 255 is the largest value a byte can hold, which keeps it clear of every real category.
        /// </summary>
        [EnumMember]
        Invalid = 255,

        [EnumMember]
        MappingDb = 2,  //MappingDb - inaccurately named, addresses to bricks (AKA Payload blocks) which comprise a block in MappingDb (AKA Mapping group block)

        [EnumMember]
        VmConfig = 4, // Stores VM config of the protected VMs

        [EnumMember]
        LegacyBlackBlockListDb = 7,  // URL goes to the Black Block List of all of the PPFs (Pools Payload Factories)

        [EnumMember]
        BlackBlockListDb = 29, // URL goes to the Black Block List of all of the PPFs (Pools Payload Factories)

        [EnumMember]
        InterimMappingDb = 9, // Midway Mapping lists between 2 backups

        [EnumMember]
        LastSuccessfulBackup = 10, 

        [EnumMember]
        LinkMaster = 11,   // Link Master List

        [EnumMember]
        Lifespan = 12,

        [EnumMember]
        LinkSolo = 14, // Link Solo List for the given Mapping Group

        [EnumMember]
        IntegrityCheck = 15, // Used To check integrity of the given file list  

        /// <summary>
        /// Value 18 stays reserved for this member, and the name PPF must not return as a category.
        /// </summary>
        [EnumMember]
        CustomFile = 18, // Used to be PPF. PPF is no longer a category.

        [EnumMember]
        PagedPayloadFile = 20, // Represents PayloadFactory Payload Information

        [EnumMember]
        RetentionCleanupCutoff = 21,

        [EnumMember]
        EntityDetails = 22, // Entity/PPF info needed by the cloud engine

        [EnumMember]
        PPFStatistics = 23, // PPF statistics necessary for Cloud engine

        /// <summary>
        /// Retained so that files written with value 24 can still be read.
        /// </summary>
        [EnumMember]
        LegacyHealthMonitorContinuationInfo = 24, // Deprecated in favor of HealthMonitorContinuationInfo, since Health Monitoring became an Automated mechanism

        [EnumMember]
        HealthMonitorContinuationInfo = 30, // Information about last _but_ one processed PPF, for continuation purposes.

        [EnumMember]
        PPFMetadata = 26, // PPF metadata needed by the cloud engine 

        [EnumMember]
        EntityMiscFile = 28 // Entity + File name based file category
    }
}
