/*
 * Reports one host's connection test: separate success flags for the management server and the
 * hypervisor, a FailedHostConnectionReason and the host name, each under a fixed camelCase key.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class HostConnectionStatus
    {
        [DataMember(Name = "successfulConnectionManagementServer")]
        public bool SuccessfulConnectionManagementServer { get; set; }

        [DataMember(Name = "successfulConnectionHypervisor")]
        public bool SuccessfulConnectionHypervisor { get; set; }

        [DataMember(Name = "failedHostConnectionReason")]
        public FailedHostConnectionReason FailedHostConnectionReason { get; set; }

        /// <summary>
        /// HostName is the only member that ties this result to a host.
        /// </summary>
        [DataMember(Name = "hostName")]
        public string HostName { get; set; }
    }
}
