/*
 * Identifies content by RealmId and Hash, together with its RawSize, held in a long so values
 * beyond the int range fit.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class HSDCContentIdentifier
    {
        [DataMember]
        public string RealmId { get; set; }
        
        [DataMember]
        public string Hash { get; set; }

        [DataMember]
        public long RawSize { get; set; }
    }
}
