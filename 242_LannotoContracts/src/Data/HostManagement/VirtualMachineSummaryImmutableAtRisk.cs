/*
 * Pairs a virtual machine id with a nullable immutable expiry date. The type has no logic, and an
 * unset date stays null.
 */
using System;

namespace Lannoto.Contracts.Data.HostManagement
{
    [System.Runtime.Serialization.DataContract]
    public class VirtualMachineSummaryImmutableAtRisk
    {
        [System.Runtime.Serialization.DataMember]
        public string VirtualMachineId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? ImmutableExpiryDate { get; set; }
    }
}
