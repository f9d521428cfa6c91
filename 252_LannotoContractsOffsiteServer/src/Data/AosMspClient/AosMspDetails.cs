/*
 * Data-contract shapes for an MSP entity tree: one parent entity, a list of child entities and the
 * offsite server address, each entity carrying a type code, ids, names and a contact e-mail.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.AosMspClient
{
    [DataContract]
    public class AosEntityDetails
    {
        [DataMember]
        public string EntityTypeCode { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string DefaultContactEmail { get; set; }

        [DataMember]
        public string ParentEntityId { get; set; }
    }

    [DataContract]
    public class AosMspDetails
    {
        [DataMember]
        public AosEntityDetails ParentEntityDetails { get; set; }

        /// <summary>
        /// No default list is assigned, so this stays null unless a caller or serializer fills it.
        /// </summary>
        [DataMember]
        public List<AosEntityDetails> ChildEntitiesDetails { get; set; }

        [DataMember]
        public string OffsiteServerAddress { get; set; }
    }
}
