/*
 * Data contract enum naming Exchange mail columns: From, Subject and Created.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public enum ExchangeColumn
    {
        [EnumMember]
        From,
        [EnumMember]
        Subject,
        [EnumMember]
        Created
    }
}
