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
        GenericS3
    }
}
