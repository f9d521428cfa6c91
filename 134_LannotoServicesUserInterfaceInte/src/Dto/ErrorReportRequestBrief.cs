/*
 * Carries a user's error report request as a data contract: contact details, an optional ticket
 * number, the selected host ids, flags for which extra diagnostics to add, and whether to submit
 * it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ErrorReportRequestBrief
    {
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

        /// <summary>
        /// DataContractSerializer keeps a null list and an empty list distinct.
        /// </summary>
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
