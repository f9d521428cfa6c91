/*
 * Adds a list of virtual machine assignments to subscribe to the unmanaged-to-managed brief,
 * inheriting its credentials and the CipherText mapping to Password.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class UnmanagedOffsiteServerBackupLocationToManagedSubscriberBrief : UnmanagedOffsiteServerBackupLocationToManagedBrief
    {
        [DataMember]
        public List<VirtualMachineAssignment> Subscribers { get; set; }
    }
}
