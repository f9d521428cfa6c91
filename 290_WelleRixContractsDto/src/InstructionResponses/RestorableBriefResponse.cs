/*
 * Unpaged restorable brief reply: adds a list of per-VM restore detail briefs to the inherited
 * datastore and infrastructure lists.
 */
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class RestorableBriefResponse : RestorableBriefResponseBase
    {
        public RestorableBriefResponse():base()
        {
            // All three lists start empty, two of them inherited, so a new reply has no null
            // collections.
            RestorableBriefList = new List<VirtualMachineRestoreDetailsBrief>();
            Datastores = new List<KeyValuePair<string, List<string>>>();
            Infrastructure = new List<Node>();
        }

        [DataMember]
        public List<VirtualMachineRestoreDetailsBrief> RestorableBriefList { get; set; }
    }
}
