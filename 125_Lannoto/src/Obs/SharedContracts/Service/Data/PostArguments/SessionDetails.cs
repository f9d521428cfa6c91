/*
 * Carries what a session start sends: the session type, account credentials, client protocol
 * version, and optionally a pending job with its first attempt time.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Obs.SharedContracts.Service.Data.PostArguments
{
	[DataContract]
	public class SessionDetails
	{
		[DataMember]
		public AccountDetails AccountDetails { get; set; }

		[DataMember]
		public Job PendingJob { get; set; }

		[DataMember]
		public DateTime JobFirstAttempt { get; set; }

		[DataMember]
		public SessionType SessionType { get; set; }

		[DataMember]
		public ProductProtocolVersion ClientProtocolVersion { get; set; }

		/// <summary>
		/// Wraps the credentials in a new AccountDetails. PendingJob stays null and JobFirstAttempt
		/// stays at DateTime.MinValue until set.
		/// </summary>
		public SessionDetails(
			SessionType sessionType,
			string userName,
			string password,
			ProductProtocolVersion productProtocolVersion)
		{
			SessionType = sessionType;
			AccountDetails = new AccountDetails(userName, password);
			ClientProtocolVersion = productProtocolVersion;
		}
	}
}
