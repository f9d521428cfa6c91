/*
 * Serializable tree node with a name, an item id, and two counts that start at -1 until they are
 * set.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class ExchangeTreeNode
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int Count = -1;

        [DataMember]
        public int SubCount = -1;

        [DataMember]
        public ExchangeItemID ItemID { get; set; }

        /// <summary>
        /// Computed and not serialized; it is false both for the -1 default and for zero.
        /// </summary>
        public bool Expandable { get { return SubCount > 0; } }
    }
}
