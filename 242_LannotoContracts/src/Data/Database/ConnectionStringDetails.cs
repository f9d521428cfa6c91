/*
 * Serialisable settings for building a database connection: data source, credentials, and flags
 * for foreign key support and trusted security.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Database
{
    [DataContract]
    public class ConnectionStringDetails
    {
        [DataMember]
        public string DataSource { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool ForeignKeySupport { get; set; }

        [DataMember]
        public bool TrustedSecurity { get; set; }
    }
}
