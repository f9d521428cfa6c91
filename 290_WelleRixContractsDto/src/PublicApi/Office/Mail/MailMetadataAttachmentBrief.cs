using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    /// <summary>
    /// The DataContract attribute here sets the serializer's rules, so no parameterless constructor is needed. The only
    /// constructor requires both values.
    /// </summary>
    [DataContract]
    public class MailMetadataAttachmentBrief
    {
        public MailMetadataAttachmentBrief(string name, string hash)
        {
            Name = name;
            Hash = hash;
        }



        [DataMember]
        public string Name { get; set; }



        [DataMember]
        public string Hash { get; set; }
    }
}
