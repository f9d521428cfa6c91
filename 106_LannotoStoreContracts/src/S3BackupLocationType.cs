using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Explicit values are serialized; keep them stable when adding providers.
    /// </summary>
    [DataContract]
    public enum S3BackupLocationType
    {
        [EnumMember]
        NotDefined = -1,
        [EnumMember]
        AWS = 0,
        [EnumMember]
        Wasabi = 1,
        [EnumMember]
        MinIO = 2,
        [EnumMember]
        BackBlaze = 3,
        [EnumMember]
        ImpossibleCloud = 4,
        [EnumMember]
        S3Object,
        [EnumMember]
        S3Block,
        [EnumMember]
        AmazonGlacier,
        [EnumMember]
        Azure,
        [EnumMember]
        GenericS3,
        // Appended for the MSP client (294), which names them.
        [EnumMember] AmazonS3 = 10,
        [EnumMember] None = 11,
        [EnumMember] Amazon = 12,
        // Appended for the metrics provider (133), which names them.
        [EnumMember] VellaRelCloudStorage = 13
    }
}
