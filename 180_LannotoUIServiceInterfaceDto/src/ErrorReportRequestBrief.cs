/*
 * Support request sent from the UI: contact details, a description, the hosts to include and which
 * extra diagnostics to gather.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto {
    [DataContract]
    public class ErrorReportRequestBrief {
        /// <summary>
        /// HostIds starts empty rather than null, so callers can add host IDs directly.
        /// </summary>
        public ErrorReportRequestBrief() {
            HostIds = new List<string>();
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Phone { get; set; }

        [DataMember]
        public string TicketNumber { get; set; }

        [DataMember]
        public List<string> HostIds { get; set; }

        [DataMember]
        public bool IncludeMsInfo { get; set; }

        [DataMember]
        public bool IncludeTempFolders { get; set; }

        [DataMember]
        public bool IncludeTroubleshooterScripts { get; set; }
    }
}
