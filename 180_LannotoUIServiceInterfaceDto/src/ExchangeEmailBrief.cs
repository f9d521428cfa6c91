/*
 * Carries the full content of one email for display. It holds HTML and plain-text bodies,
 * attachment file names, header text, and address and time fields, all as strings except the
 * attachment flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    [DataContract]
    public class ExchangeEmailBrief
    {
        [DataMember]
        public string HtmlBody { get; set; }

        [DataMember]
        public string PlainText { get; set; }

        /// <summary>
        /// This class does not initialize the list, so it is null unless a caller sets it.
        /// HasAttachments is a separate flag and is not derived from this list.
        /// </summary>
        [DataMember]
        public List<string> AttachmentFilenames { get; set; }

        [DataMember]
        public string Codepage { get; set; }

        [DataMember]
        public string InternetHeaders { get; set; }

        [DataMember]
        public string ClientSubmitTime { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string From { get; set; }

        [DataMember]
        public string To { get; set; }

        [DataMember]
        public string Created { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string MimeFrom { get; set; }

        [DataMember]
        public string SmtpFrom { get; set; }

        [DataMember]
        public string MimeTo { get; set; }

        [DataMember]
        public string SmtpTo { get; set; }

        [DataMember]
        public bool HasAttachments { get; set; }

    }
}
