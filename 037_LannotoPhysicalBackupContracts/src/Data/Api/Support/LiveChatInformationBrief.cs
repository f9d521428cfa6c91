using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data.Support;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Support
{
    /// <summary>
    /// Information object which should be used in UI for imformation object for Live Chat.
    /// </summary>
    public class LiveChatInformationBrief
    {
        /// <summary>
        /// Live chat values for the UI; Emails and PhoneNumbers are shown as given.
        /// </summary>
        public bool Enabled { get; set; }

        public LiveChatStatus LiveChatStatus { get; set; }

        public List<string> Emails { get; set; } // list of email imformation objects which will be readable on UI

        public List<string> PhoneNumbers { get; set; } // list of phone number information objects which will be readable on UI
    }
}
