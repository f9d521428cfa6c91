/*
 * Pairs a virtual machine identifier with a retention period in days; both members are serialized
 * as data members.
 */
using System.Runtime.Serialization;

namespace RenvaNor.Contracts.CloudStorage.Data
{
	[DataContract]
	public class CloudVirtualMachineRetentionPolicy
	{
		public CloudVirtualMachineRetentionPolicy()
		{
		}

		/// <summary>
		/// Stores the arguments as given, without checking them.
		/// </summary>
		public CloudVirtualMachineRetentionPolicy(CloudVirtualMachineIdentifier virtualMachineIdentifier, int retentionDays)
		{
			VirtualMachineIdentifier = virtualMachineIdentifier;
			RetentionDays = retentionDays;
		}

		[DataMember]
		public int RetentionDays { get; set; }
		[DataMember]
		public CloudVirtualMachineIdentifier VirtualMachineIdentifier { get; set; }
	}
}
