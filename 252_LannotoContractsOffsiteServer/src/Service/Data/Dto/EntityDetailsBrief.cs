/*
 * Identifies an entity by id, type code, name and display name, each serialized under its
 * camel-case name.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class EntityDetailsBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "entityTypeCode")]
        public string EntityTypeCode { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }
    }
}
