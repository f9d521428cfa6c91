using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Dto
{
	/// <summary>
	/// Class used in the new Summary API that excludes some properties that are no longer relevant in the context
	/// of the new Summary API
	/// </summary>
	[DataContractAttribute]
	public class SummaryVMBaseBrief
	{
		[DataMemberAttribute]
		public string ClusterId { get; set; }
		[DataMemberAttribute]
		public string HostId { get; set; }
		[DataMemberAttribute]
		public int HostType { get; set; }
		[DataMemberAttribute]
		public string HostName { get; set; }
		[DataMemberAttribute]
		public string HostLabel { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineSystemId { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineId { get; set; }
		[DataMemberAttribute]
		public int VirtualMachineType { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineName { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineFullyQualifiedName { get; set; }
		[DataMemberAttribute]
		public string BackupLocationPoolId { get; set; }
		/// <summary>
		/// Computed from BackupLocationPoolId, so null, empty or whitespace all mean there is no
		/// backup location. It has no public setter, so it cannot be assigned directly.
		/// </summary>
		[DataMemberAttribute]
		public bool HasBackupLocation { get { return !string.IsNullOrWhiteSpace(BackupLocationPoolId); } private set { } }
		[DataMemberAttribute]
		public string[] OffsiteLocationPoolId { get; set; }
		/// <summary>
		/// True only when the array is non-null and has at least one entry, so a null array and an
		/// empty array both count as no offsite location.
		/// </summary>
		[DataMemberAttribute]
		public bool HasOffsiteLocation { get { return OffsiteLocationPoolId != null && OffsiteLocationPoolId.Any(); } private set { } }
		[DataMemberAttribute]
		public bool FilteredOut { get; set; }
		[DataMemberAttribute]
		public bool Assignable { get; set; }
		[DataMemberAttribute]
		public bool Selected { get; set; }
		[DataMemberAttribute]
		public bool Preview { get; set; }
		[DataMemberAttribute]
		public bool HasChanges { get; set; }
		[DataMemberAttribute]
		public bool MarkedForUnassignment { get; set; }
		[DataMemberAttribute]
		public bool MarkedForPrimaryUnassignment { get; set; }
		[DataMemberAttribute]
		public bool MarkedForEdit { get; set; }
		[DataMemberAttribute]
		public bool MarkedForDeletion { get; set; }
	}
}
