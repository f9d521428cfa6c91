using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    /// <summary>
    /// Describes one error for display: its own GUID, the virtual machine and host involved, an
    /// error group GUID, the time, the job id, the operation type and the severity. It also holds
    /// VSS flags, a popup-hiding flag and a list of message items.
    /// </summary>
    [DataContract]
    public class ErrorMessageBrief
    {
        [DataMember]
        public string Guid { get; set; }

        [DataMember]
        public string VmGuid { get; set; }

        [DataMember]
        public string VmName { get; set; }

        [DataMember]
        public string ErrorGroupGuid { get; set; }

        /// <summary>
        /// ErrorTime is a string, so its format is whatever the sender produces, and this class
        /// does not parse it.
        /// </summary>
        [DataMember]
        public string ErrorTime { get; set; }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public int OperationType { get; set; }

        [DataMember]
        public bool VssError { get; set; }

        [DataMember]
        public bool VssAgentError { get; set; }

        [DataMember]
        public int Severity { get; set; }

        [DataMember]
        public List<ErrorMessageItemBrief> ErrorMessageItems { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public bool HidePopup { get; set; }
    }
}
