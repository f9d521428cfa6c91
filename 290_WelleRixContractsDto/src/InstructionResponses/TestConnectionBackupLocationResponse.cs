/*
 * Carries a list of host status data for a backup location connection test, and HostStatus is null
 * until assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [DataContract]
    [System.Serializable]
    public class TestConnectionBackupLocationResponse
    {
        [DataMember]
        public List<HostStatusData> HostStatus { get; set; }
    }
}
