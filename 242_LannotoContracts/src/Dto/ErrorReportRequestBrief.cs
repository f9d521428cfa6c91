/*
 * Serializable request for an error report: contact details, a description, a ticket number, the
 * hosts to cover, flags choosing which extra material to include, and whether to submit the report
 * as well.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ErrorReportRequestBrief
    {
        /// <summary>
        /// HostIds starts empty rather than null on a newly constructed instance.
        /// </summary>
        public ErrorReportRequestBrief()
        {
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

        [DataMember]
        public bool AndSubmit { get; set; }
    }
}
