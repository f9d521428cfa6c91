/*
 * Data contract describing an endpoint manager: its authentication details, owning consumer
 * entity, name, version, port, password, migrated customers and registration mode. The Required
 * attributes take effect only when a DataAnnotations validator runs; serialization itself accepts
 * missing values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointManagerInformation
    {
        [DataMember]
        [Required]
        public EndpointManagerAuthenticationDetails AuthenticationDetails { get; set; }

        [DataMember]
        [Required]
        public string ConsumerEntityId { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// Held as a string, not a number, and not marked Required.
        /// </summary>
        [DataMember]
        public string DataPort { get; set; }

        [DataMember]
        [Required]
        public string Version { get; set; }
        
        [DataMember]
        [Required]
        public string Password { get; set; }

        /// <summary>
        /// Still serialized despite Obsolete, because the attribute only produces warnings for
        /// callers at compile time.
        /// </summary>
        [Obsolete("The replacement flag is no longer required to be passed to the CMC")]
        [DataMember]
        public bool ReplaceExistingEndpointManager { get; set; }
        
        /// <summary>
        /// Null by default rather than empty, so readers must check for null before iterating.
        /// </summary>
        [DataMember]
        public List<string> MigratedCustomerEntityIds { get; set; }
        
        /// <summary>
        /// Nullable, so an omitted mode stays null instead of taking the enum's zero value.
        /// </summary>
        [DataMember]
        public EndpointRegistrationMode? RegistrationMode { get; set; }
    }
}
