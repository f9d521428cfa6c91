/*
 * Live chat and contact details shown in the client's help area.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto {
    [DataContract]
    public class LiveChatBrief {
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

        /// <summary>
        /// Status starts at 1, and PhoneNumbers starts empty. Availability, Emails and KbLinks are
        /// not created and stay null until assigned.
        /// </summary>
        public LiveChatBrief() {
            Status = 1;
            PhoneNumbers = new List<string>();
        }
    }
}
