/*
 * Groups flag briefs under one FlagGroupType; Flags has no initializer, so it stays null until
 * assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Flags
{
    [DataContract]
    public class FlagGroupBrief
    {
        [DataMember]
        public FlagGroupType Group { get; set; }

        [DataMember]
        public List<FlagBrief> Flags { get; set; }
    }
}
