/*
 * Key/value setting that is serialized as a pair.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class Global
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// Returns only the value, so displays leave out the key.
        /// </summary>
        public override string ToString()
        {
            return Value;
        }
    }
}
