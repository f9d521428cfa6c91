/*
 * Carries one error message as a serializable data contract: identifiers for the error, its
 * virtual machine, error group, job and host, a time string, flags, an integer severity and a list
 * of per-item details.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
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

        /// <summary>
        /// Starts ErrorMessageItems as an empty list, so items can be added straight after
        /// construction without a null check.
        /// </summary>
        public ErrorMessageBrief()
        {
            this.ErrorMessageItems = new List<ErrorMessageItemBrief>();
        }
    }
}
