/*
 * Immutable identifier for a virtual machine: the cluster, system identifier and name are set once
 * through the constructor and exposed as get-only properties.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.VmOffsiteCopyLocations
{
    [Serializable]
    [DataContract]
    public class VirtualMachineIdentifier
    {
        /// <summary>
        /// There is no parameterless constructor, so every instance holds exactly the three values
        /// passed here, nulls included.
        /// </summary>
        public VirtualMachineIdentifier(string clusterId, string virtualMachineSystemId, string virtualMachineName)
        {
            ClusterId = clusterId;
            VirtualMachineSystemId = virtualMachineSystemId;
            VirtualMachineName = virtualMachineName;
        }

        [DataMember]
        public string ClusterId { get; }

        [DataMember]
        public string VirtualMachineSystemId { get; }

        [DataMember]
        public string VirtualMachineName { get; }
    }
}
