/*
 * Filter listing the entities whose operation history is requested; validation requires the list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    public class OperationHistoryFilters
    {
        [DataMember]
        [Required]
        public List<string> EntityIds { get; set; }
    }
}
