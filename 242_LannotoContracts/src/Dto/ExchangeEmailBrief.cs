/*
 * Serializable full view of one mail message: HTML and plain-text bodies, attachment file names,
 * and header, address and time fields. Every field except HasAttachments is a string, so dates,
 * the code page and headers keep whatever text form the producer chose. Nothing here ties
 * HasAttachments to AttachmentFilenames; each is set on its own, and the list has no default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ExchangeEmailBrief
    {
        [DataMember]
        public string HtmlBody { get; set; }

        [DataMember]
        public string PlainText { get; set; }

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
