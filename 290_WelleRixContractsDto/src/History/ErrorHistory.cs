/*
 * Holds one error history entry: its id, host and VM names, the error time with its time zone and
 * offset, the job id, operation type, severity and a flag for hiding the popup.
 */
using System;
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.History
{
    public class ErrorHistory
    {

        [DataMember]
        public string Guid { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string VmName { get; set; }

        /// <summary>
        /// ErrorTime travels with ErrorTimeTz and ErrorTimeOffset, and nothing here converts
        /// between them, so readers must combine all three.
        /// </summary>
        [DataMember]
        public DateTime ErrorTime { get; set; }

        [DataMember]
        public string ErrorTimeTz { get; set; }

        [DataMember]
        public int ErrorTimeOffset { get; set; }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public ErrorMessageOperationType OperationType { get; set; }

        [DataMember]
        public ErrorMessageSeverity Severity { get; set; }

        [DataMember]
        public bool HidePopup { get; set; }
    }
}
