using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    /// <summary>
    /// One console entity (provider, account or user) and the entity it belongs to.
    /// </summary>
    [DataContract]
    public class EntityDetails
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        // The entity's contact address, which the offsite server's CMC status (264) shows.
        [DataMember]
        public string DefaultContactEmail { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string EntityTypeCode { get; set; }

        [DataMember]
        public string ParentEntityId { get; set; }
    }
}
