/*
 * Holds live chat settings as a serializable data contract with no behavior.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class LiveChatBrief
    {
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public int Status { get; set; }
        /// <summary>
        /// The four lists start out null; readers must handle null as well as empty lists.
        /// </summary>
        [DataMember]
        public List<string> Availability { get; set; }
        [DataMember]
        public List<string> Emails { get; set; }
        [DataMember]
        public List<string> PhoneNumbers { get; set; }
        [DataMember]
        public List<string> KbLinks { get; set; }
        /// <summary>
        /// The time zone is a free string that nothing here validates.
        /// </summary>
        [DataMember]
        public string TimeZone { get; set; }
    }
}
