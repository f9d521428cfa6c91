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
        // Written into the schema as INT: integer affinity, but a primary key declared INT is not
        // the table's rowid, so it also holds the text keys and ids that the configuration stores.
        [EnumMember]
        Int,
        // The job cache's schema (248) names text columns String.
        String = Text,
    }
}
