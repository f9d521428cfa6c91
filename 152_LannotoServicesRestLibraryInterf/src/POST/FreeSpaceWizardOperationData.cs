/*
 * Request body whose fields identify a cluster, host, virtual machine, backup location and folder,
 * plus cutoff and deletion flags and optional security challenge credentials.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	public class FreeSpaceWizardOperationData
	{
		[DataMember]
		public string ClusterId { get; set; }

		[DataMember]
		public string HostId { get; set; }

		[DataMember]
		public string VirtualMachineRef { get; set; }

		[DataMember]
		public string HypervisorVirtualMachineSystemId { get; set; }

		[DataMember]
		public string BackupLocationId { get; set; }

		[DataMember]
		public bool IsPrimary { get; set; }

		[DataMember]
		public bool DeleteAll { get; set; }

		/// <summary>
		/// Sent as a string with no format enforced here; whether it is UTC travels separately in
		/// CutoffIsUtc.
		/// </summary>
		[DataMember]
		public string CutOff { get; set; }

		[DataMember]
		public bool CutoffIsUtc { get; set; }

		[DataMember]
		public string BackupFolderPath { get; set; }

		[DataMember]
		public SecurityChallengeCredentials SecurityChallengeCredentials { get; set; } // nullable, in case you are authorized via username / password session

	}
}
