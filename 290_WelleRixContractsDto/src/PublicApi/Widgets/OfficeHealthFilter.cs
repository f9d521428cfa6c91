/*
 * Filter naming the entities whose health is reported; validation requires the EntityId list to be
 * present.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    [DataContract]
    public class OfficeHealthFilter
    {
        [DataMember]
        [Required]
        public List<string> EntityId { get; set; }
    }
}
