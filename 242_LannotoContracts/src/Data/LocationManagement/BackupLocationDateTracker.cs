/*
 * Pairs a backup location with the DateTime it last ran; the DateTime kind is not fixed here.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.LocationManagement
{
	[DataContract]
	public class BackupLocationDateTracker
	{
		[DataMember]
		public BackupLocation BackupLocation { get; set; }

		[DataMember]
		public DateTime LastRun { get; set; }
	}
}
