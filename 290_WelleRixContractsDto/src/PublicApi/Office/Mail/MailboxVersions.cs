/*
 * Lists the version timestamps held for one mailbox within a realm.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailboxVersions
    {
        /// <summary>
        /// Starts Versions as an empty list, so objects built in code can add entries without a
        /// null check.
        /// </summary>
        public MailboxVersions()
        {
            Versions = new List<DateTime>();
        }

        [DataMember]
        public string MailboxId { get; set; }

        /// <summary>
        /// A Guid here, whereas other briefs hold RealmId as a string.
        /// </summary>
        [DataMember]
        public Guid RealmId { get; set; }

        [DataMember]
        public List<DateTime> Versions { get; set; }
    }
}
