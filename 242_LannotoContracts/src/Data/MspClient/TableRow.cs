using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    /// <summary>
    /// One row of a table: the values of its primary key columns, in order, and its fields by name.
    /// </summary>
    [DataContract]
    public class TableRow
    {
        [DataMember]
        public List<string> PrimaryKeys { get; set; }

        [DataMember]
        public List<KeyValuePair<string, string>> TableFields { get; set; }
    }
}
