using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Api
{
    /// <summary>
    /// Type code, id and names of one console entity.
    /// </summary>
    [DataContract]
    public class EntityDetails
    {
        [DataMember]
        public string EntityTypeCode { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
    }
}
