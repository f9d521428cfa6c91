/*
 * Groups the managed installations into two lists, offsite servers and agents. Both are sent as
 * data members alongside the fields inherited from BaseBrief.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class ManagedInstallationsBrief : BaseBrief
    {
        [DataMember]
        public List<OffsiteServerBrief> OffsiteServers { get; set; }

        [DataMember]
        public List<AgentBrief> Agents { get; set; }
    }
}
