namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// Defines the response which encapsulates a list of Virtual Machine restore details.
    /// </summary>
    [DataContract]
    public class VirtualMachineRestoreDetailsResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the restore details of virtual machines.
        /// </summary>
        /// <value>
        /// The VirtualMachineRestoreDetails list.
        /// </value>
        [DataMember]
        public List<VirtualMachineRestoreDetails> VirtualMachineRestoreDetails { get; set; }
    }
}
