/*
 * Serializable table name plus its rows; the constructor starts TableRows as an empty list so
 * code-built instances can add rows directly.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    [DataContract]
    public class DatabaseData
    {
        public DatabaseData()
        {
            TableRows = new List<TableRow>();
        }

        [DataMember]
        public string TableName { get; set; }

        [DataMember]
        public List<TableRow> TableRows { get; set; }
    }
}
