/*
 * Serializable description of one error reported for a virtual machine and job: ids, time,
 * severity, VSS flags, host name, a popup flag and a list of message items. Ids and the error time
 * travel as strings, while operation type and severity are plain ints.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ErrorMessageBrief
    {
        /// <summary>
        /// A new instance starts with an empty item list, so callers can Add to it at once; a
        /// deserializer that skips constructors, such as DataContractSerializer, does not run this.
        /// </summary>
        public ErrorMessageBrief()
        {
            ErrorMessageItems = new List<ErrorMessageItemBrief>();
        }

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

        [DataMember] public string HostName { get; set; }
        
        [DataMember] public bool HidePopup { get; set; }
    }
}
