/*
 * Describes live chat availability and contact details for support.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Support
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
		/// DataContractSerializer skips constructors when deserialising, so these defaults apply
		/// only to objects built with new; KbLinks is never initialised.
		/// </summary>
		public LiveChat()
		{
			this.Status = LiveChatStatus.Unavailable;
			this.PhoneNumbers = new List<string>();
			this.Emails = new List<string>();
		}
	}
}
