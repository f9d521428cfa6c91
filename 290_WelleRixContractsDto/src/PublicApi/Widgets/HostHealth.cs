/*
 * Per-host health summary: an id and friendly name, plus integer counters for total, disconnected,
 * license and update issues, valid items, and an int stale marker.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    public class HostHealth
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string FriendlyName { get; set; }
        [DataMember]
        public int TotalIssues { get; set; }
        [DataMember]
        public int IsStale { get; set; }
        [DataMember]
        public int HostDisconnectedIssues { get; set; }

        [DataMember]
        public int HostLicenseIssues { get; set; }

        [DataMember]
        public int UpdateIssues { get; set; }

        [DataMember]
        public int TotalValid { get; set; }
    }
}
