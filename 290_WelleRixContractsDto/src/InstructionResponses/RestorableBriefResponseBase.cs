/*
 * Base for restorable brief replies, holding datastores and the infrastructure node list.
 */
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class RestorableBriefResponseBase
    {
        /// <summary>
        /// A list of pairs rather than a dictionary, so a key may repeat and entries keep the order
        /// they were added.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<string, List<string>>> Datastores { get; set; }
        [DataMember]
        public List<Node> Infrastructure { get; set; }
    }
}
