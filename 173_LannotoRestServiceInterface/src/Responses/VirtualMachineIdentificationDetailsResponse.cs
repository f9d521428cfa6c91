namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// Defines the response which encapsulates a list of Virtual Machine identification details.
    /// </summary>
    [DataContract]
    public class VirtualMachineIdentificationDetailsResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the identification details of virtual machines.
        /// </summary>
        /// <value>
        /// The VirtualMachineIdentificationDetailsResponse.
        /// </value>
        [DataMember]
        public List<VirtualMachineIdentificationDetails> VirtualMachineIdentificationDetails { get; set; }
    }
}
