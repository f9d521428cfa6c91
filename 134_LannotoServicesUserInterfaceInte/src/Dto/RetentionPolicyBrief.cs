/*
 * Carries one retention policy's settings, its virtual machine list, GFS archive settings and
 * backup location labels across a data-contract serialization boundary. Every member is marked
 * DataMember, so all of them are serialized, and the class has no behavior of its own.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	[DataContract]
	public class RetentionPolicyBrief
	{
		/// <summary>
		/// VirtualMachines is a public field rather than a property, but DataMember still includes
		/// it. It has no initializer, so it stays null until it is assigned or deserialized.
		/// </summary>
		[DataMember]
		public List<SummaryVirtualMachineBrief> VirtualMachines;
		[DataMember]
		public string Id { get; set; }
		[DataMember]
		public int RetentionDays { get; set; }
		[DataMember]
		public string RetentionLabel { get; set; }
		[DataMember]
		public string RetentionDuration { get; set; }
		[DataMember]
		public string RetentionExtension { get; set; }
		[DataMember]
		public bool IsPrimary { get; set; }
		[DataMember]
		public bool FilteredOut { get; set; }
		[DataMember]
		public bool MarkedForUnassignment { get; set; }
		[DataMember]
		public bool MarkedForEdit { get; set; }
		[DataMember]
		public int GfsArchivalPolicy { get; set; }
		[DataMember]
		public int GfsArchiveWeekly { get; set; }
		[DataMember]
		public int GfsArchiveMonthly { get; set; }
		[DataMember]
		public int GfsArchiveYearly { get; set; }
		[DataMember]
		public bool CanDelete { get; set; }
		[DataMember]
		public bool IsDefault { get; set; }
		[DataMember]
		public bool IsImmutable { get; set; }
		[DataMember]
		public string BackupLocationVolumeName { get; set; }
		[DataMember]
		public string BackupLocationTypeLabel { get; set; }
		[DataMember]
		public string BackupLocationPoolId { get; set; }
	}
}
