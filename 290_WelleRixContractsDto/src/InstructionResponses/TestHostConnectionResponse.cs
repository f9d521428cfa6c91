/*
 * Returns host connection results as briefs keyed by string.
 */
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [DataContract]
    [System.Serializable]
    public class TestHostConnectionResponse
    {
        /// <summary>
        /// Starts Results as an empty dictionary, and calling Add with an existing key throws, so
        /// each key maps to one brief.
        /// </summary>
        public TestHostConnectionResponse()
        {
            Results = new Dictionary<string, HostConnectionResponseBrief>();
        }

        [DataMember]
        public Dictionary<string, HostConnectionResponseBrief> Results { get; set; }
    }
}
