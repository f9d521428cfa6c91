/*
 * Carries one Exchange email's content and headers as serializable string fields, plus a list of
 * attachment file names from which a computed flag reports whether any attachment exists.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [System.Runtime.Serialization.DataContract]
    public class ExchangeEmail
    {
        /// <summary>
        /// Every content and header field, including times such as Created and ClientSubmitTime, is
        /// kept as a raw string, so no date or number parsing happens here.
        /// </summary>
        [System.Runtime.Serialization.DataMember] public string HtmlBody;
        [System.Runtime.Serialization.DataMember] public string Codepage;
        [System.Runtime.Serialization.DataMember] public string InternetHeaders;
        [System.Runtime.Serialization.DataMember] public string ClientSubmitTime;
        [System.Runtime.Serialization.DataMember] public string Subject;
        [System.Runtime.Serialization.DataMember] public string From;
        [System.Runtime.Serialization.DataMember] public string To;
        [System.Runtime.Serialization.DataMember] public string Created;
        [System.Runtime.Serialization.DataMember] public string Type;
        [System.Runtime.Serialization.DataMember] public string MIMEFrom;
        [System.Runtime.Serialization.DataMember] public string SMTPFrom;
        [System.Runtime.Serialization.DataMember] public string MIMETo;
        [System.Runtime.Serialization.DataMember] public string SMTPTo;
        [System.Runtime.Serialization.DataMember] public string Plaintext;


        public bool HasAttachments
        {
            // Computed from the list count on each read, so it stays in step with
            // AttachmentFilenames. It has no DataMember attribute, so the data contract serializer
            // does not write it.
            get { return AttachmentFilenames.Count > 0; }
        }

        /// <summary>
        /// The initializer gives instances made with new an empty list, so HasAttachments reads
        /// false until a name is added.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public List<string> AttachmentFilenames = new List<string>();
    }
}
