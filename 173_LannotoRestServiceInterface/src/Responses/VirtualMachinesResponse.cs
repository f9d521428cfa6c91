namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// Defines the response which encapsulates a list of Virtual Machines on the hypervisor.
    /// </summary>
    [DataContract]
    public class VirtualMachinesResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the virtual machines.
        /// </summary>
        /// <value>
        /// The VirtualMachines.
        /// </value>
        [DataMember]
        public List<VirtualMachine> VirtualMachines { get; set; }
    }
}
