/*
 * Live chat availability for support, with contact lists, knowledge base links and a time zone.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Support
{
    [DataContract]
    public class LiveChat
    {
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public LiveChatStatus Status { get; set; }

        [DataMember]
        public List<string> Emails { get; set; }

        [DataMember]
        public List<string> PhoneNumbers { get; set; }

        [DataMember]
        public List<string> KbLinks { get; set; }

        [DataMember]
        public string TimeZone { get; set; }

        /// <summary>
        /// New objects start unavailable with empty email and phone lists, while KbLinks and
        /// TimeZone stay null. DataContractSerializer does not run constructors, so objects it
        /// deserializes do not get these defaults.
        /// </summary>
        public LiveChat()
        {
            Status = LiveChatStatus.Unavailable;
            PhoneNumbers = new List<string>();
            Emails = new List<string>();
        }
    }
}
