using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Wraps one connection string; nothing here checks that it is set or well formed.
    /// </summary>
    [DataContract]
    public class AzureConnectionDetails
    {
        /// <summary>
        /// Connection string for azure connection
        /// </summary>
        [DataMember]
        public string ConnectionString { get; set; }
    }
}
