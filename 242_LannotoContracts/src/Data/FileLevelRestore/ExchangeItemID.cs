/*
 * Data contract that identifies an item by its own id, its parent's id and a types string, all
 * exposed as public fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class ExchangeItemID
    {
        [DataMember]
        public string Id;

        [DataMember]
        public string ParentId;

        [DataMember]
        public string Types;

        public ExchangeItemID()
        {
        }
    }
}
