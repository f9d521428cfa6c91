/*
 * Data contract reply collecting host agent upgrade briefs in a dictionary keyed by string.
 */
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class HostAgentUpgradeResponse
    {
        public HostAgentUpgradeResponse()
        {
            // Starts empty so results can be added directly; Dictionary.Add throws on a repeated
            // key, while the indexer overwrites it.
            Results = new Dictionary<string, HostAgentUpgradeBrief>();
        }
        [DataMember]
        public Dictionary<string, HostAgentUpgradeBrief> Results { get; set; }
    }
}
