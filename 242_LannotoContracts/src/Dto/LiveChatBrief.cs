using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class LiveChatBrief
    {
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public int Status { get; set; }
        [DataMember]
        public List<string> Availability { get; set; }
        [DataMember]
        public List<string> Emails { get; set; }
        [DataMember]
        public List<string> PhoneNumbers { get; set; }
        [DataMember]
        public List<string> KbLinks { get; set; }
        [DataMember]
        public string TimeZone { get; set; }

        /// <summary>
        /// Constructor defaults apply only when the object is built in code, not when
        /// DataContractSerializer deserializes it.
        /// </summary>
        public LiveChatBrief()
        {
            //Default value below is used for when the livechatbrief gets serialized ok but doesn't have any values
            //This prevents the Support page from requesting the livechat again
            Status = 1;
            // Only PhoneNumbers is pre-created; the other lists start as null.
            PhoneNumbers = new List<string>();
        }
    }
}
