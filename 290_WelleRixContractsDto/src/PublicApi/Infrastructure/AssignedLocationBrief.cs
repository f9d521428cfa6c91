/*
 * Describes one location assigned to an installation, whether it is the primary location, and the
 * virtual machine assignments under it.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Runtime.Serialization.DataContract]
    public class AssignedLocationBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string Location { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string InstallationName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool IsPrimary { get; set; }
        /// <summary>
        /// Has no initializer, so this list is null until a producer sets it.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.Collections.Generic.List<VirtualMachineAssignment> VirtualMachineAssignments { get; set; }
    }
}
