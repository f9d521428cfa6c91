/*
 * Carries the summary of one Exchange email for a preview list: its item identifier, subject,
 * sender, recipients, created text and an attachment flag, extending ExchangePreview.
 */
using System;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [System.Runtime.Serialization.DataContract]
    public class ExchangeEmailPreview : ExchangePreview
    {
        [System.Runtime.Serialization.DataMember] public ExchangeItemID ItemID;

        /// <summary>
        /// This parsed creation time has no DataMember attribute, so unlike the Created string it
        /// is not serialized and holds a value only on the side that sets it.
        /// </summary>
        public DateTime CreatedDateTime;

        [System.Runtime.Serialization.DataMember]
        public bool ContainsAttachments { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Subject { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string From { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string To { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Created { get; set; }
    }
}
