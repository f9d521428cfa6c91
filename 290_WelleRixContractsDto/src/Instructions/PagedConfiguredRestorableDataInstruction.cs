/*
 * Carries the virtual machine list of ConfiguredRestorableDataInstruction plus an optional date
 * range and Skip/Limit paging, under its own PagedConfiguredRestorableData tag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PublicApi.Infrastructure;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PagedConfiguredRestorableDataInstruction : BaseInstruction
    {
        public PagedConfiguredRestorableDataInstruction()
        {
            InstructionType = InstructionType.PagedConfiguredRestorableData;
        }

        [DataMember]
        public List<VirtualMachineIdentifier> VirtualMachines { get; set; }

        /// <summary>
        /// The nullable dates and counts can each be left null; what a missing bound means is up to
        /// the receiver.
        /// </summary>
        [DataMember]
        public DateTime? StartDate { get; set; }

        [DataMember]
        public DateTime? EndDate { get; set; }

        [DataMember]
        public int? Limit { get; set; }

        [DataMember]
        public int? Skip { get; set; }
    }
}
