using Lannoto.RestService.Interface.POST;

namespace Lannoto.RestService.Interface.Responses
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines the response which encapsulates the data of a Virtual Machine's backup settings.
    /// </summary>
    [DataContract]
    public class VirtualMachineSettingsResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the virtual machine settings.
        /// </summary>
        /// <value>
        /// The VmBackupSettingsData.
        /// </value>
        [DataMember]
        public VmBackupSettingsData VirtualMachineSettings { get; set; }

    }
}
