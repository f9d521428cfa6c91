/*
 * Serialisable holder for a single database column's name.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Database
{
    [DataContract]
    public class ColumnProperty
    {
        [DataMember]
        public string ColumnName { set; get; }
        public ColumnProperty() { }
    }
}
