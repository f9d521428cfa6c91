/*
 * Data-contract enum of cluster platform, matching HostType's numbers 0 to 3, with the last member
 * named StandaloneHost rather than Standalone.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
    [DataContract]
    public enum ClusterType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        HyperV,
	    [EnumMember]
        VmWare,
        [EnumMember]
        StandaloneHost
    }
}
