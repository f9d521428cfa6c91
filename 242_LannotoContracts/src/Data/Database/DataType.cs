using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Database
{
    /// <summary>
    /// The members follow SQLite's storage classes.
    /// </summary>
    [DataContract]
    public enum DataType
    {
        [EnumMember]
        Null,
        [EnumMember]
        Integer,
        [EnumMember]
        Real,
        [EnumMember]
        Text,
        [EnumMember]
        Blob,
        [EnumMember]
        Number,
        [EnumMember]
        Date,
    }
}
