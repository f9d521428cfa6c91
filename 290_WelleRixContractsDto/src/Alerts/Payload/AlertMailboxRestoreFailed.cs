/*
 * Alert payload for a failed mailbox restore. To the common alert fields it adds the source and
 * destination mailbox names, an abort flag, the restore version as text and a list of error codes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertMailboxRestoreFailed : AlertPayloadBase
    {
        [DataMember]
        public string OriginalMailboxName { get; set; }

        [DataMember]
        public string DestinationMailboxName { get; set; }

        [DataMember]
        public bool Aborted { get; set; }

        [DataMember]
        public string RestoreVersion { get; set; }
        
        [DataMember]
        public List<string> ErrorCodes { get; set; }
        
        [DataMember]
        public MailboxRestoreDestination MailboxRestoreDestination { get; set; }
        
        /// <summary>
        /// The type is qualified with the Enums namespace prefix, while MailboxRestoreDestination
        /// comes from the imported Enums.Common namespace.
        /// </summary>
        [DataMember]
        public Enums.Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
