/*
 * Abstract serializable base whose KnownType attribute lets ExchangeEmailPreview instances
 * deserialize where an ExchangePreview is declared.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract, KnownType(typeof(ExchangeEmailPreview))]
    public abstract class ExchangePreview
    {
        [DataMember]
        public GridItemType ItemType;
    }
}
