/*
 * Response contract that wraps a single host connection status value from the shared enums
 * namespace.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerHostConnectionStatusResponse
    {
        [DataMember] 
        public PhysicalServerHostConnectionStatus HostConnectionStatus { get; set; }
    }
}
