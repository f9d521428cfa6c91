/*
 * Serializable state of a data verification run on a backup location: the location, when the run
 * last started, its last result and whether it was aborted by hand.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Contracts.Data.LocationManagement
{
	[DataContract]
	public class BackupLocationDataVerificationDetails
	{
		[DataMember]
		public BackupLocation BackupLocation { get; set; }

		/// <summary>
		/// Not nullable, so it reads DateTime.MinValue until a run has been recorded.
		/// </summary>
		[DataMember]
		public DateTime LastStarted { get; set; }

		[DataMember]
		public BaseResult LastStatus { get; set; }

		[DataMember]
		public bool ManualAbort { get; set; }
	}
}
