/*
 * Registers a physical server with its authentication details, id, name, version, password and
 * customer entity id.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerApi
{
    [DataContract]
    public class PhysicalServerInformation
    {
        /// <summary>
        /// Required comes from DataAnnotations and only takes effect when a validator runs;
        /// DataContractSerializer ignores it, so deserialized objects can still hold nulls here.
        /// </summary>
        [DataMember]
        [Required]
        public PhysicalServerAuthenticationDetails PhysicalServerAuthenticationDetails { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        [Required]
        public string Name { get; set; }

        [DataMember]
        [Required]
        public string Version { get; set; }

        [DataMember]
        [Required]
        public string Password { get; set; }

        [DataMember]
        [Required]
        public string CustomerEntityId { get; set; }
    }
}
