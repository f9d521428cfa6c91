using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Vmware
{
    /// <summary>
    /// HypervisorOnly is 0, so a default selection tests only the hypervisor.
    /// </summary>
    [DataContract]
    public enum ConnectionsToTest
    {
        [EnumMember]
        HypervisorOnly,
        [EnumMember]
        ManagementConsoleOnly,
        [EnumMember]
        ManagementConsoleAndHypervisor,
        // The central monitoring provider's (207) names: the host itself, or its vCenter.
        HostToTest = HypervisorOnly,
        VCenterToTest = ManagementConsoleOnly,
        // The offsite server library's (264) names.
        Host = HypervisorOnly,
        ManagementServer = ManagementConsoleOnly,
        // Appended for the engine (221), which names them.
        [EnumMember] None = 3
    }
}
