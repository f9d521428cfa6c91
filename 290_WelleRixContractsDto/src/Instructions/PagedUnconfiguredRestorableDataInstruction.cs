/*
 * Carries a backup location brief, an optional date range and Skip/Limit paging under the
 * PagedUnconfiguredRestorableData tag.
 */
using System;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PublicApi.BackupLocation;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PagedUnconfiguredRestorableDataInstruction : BaseInstruction
    {
        public PagedUnconfiguredRestorableDataInstruction()
        {
            InstructionType = InstructionType.PagedUnconfiguredRestorableData;
        }

        [DataMember]
        public BackupLocationBrief BackupLocation { get; set; }

        [DataMember]
        public DateTime? StartDate { get; set; }

        [DataMember]
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Limit and Skip are nullable ints with no range set here, so zero or negative values pass
        /// through unchanged.
        /// </summary>
        [DataMember]
        public int? Limit { get; set; }

        [DataMember]
        public int? Skip { get; set; }
    }
}
