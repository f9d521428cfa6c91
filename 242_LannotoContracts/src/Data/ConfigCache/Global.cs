/*
 * One global setting stored as a plain key string and value string.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class Global
    {
        [DataMember]
        public string Key { get; set; }
        [DataMember]
        public string Value { get; set; }
    }
}
