/*
 * Defines two identifier subtypes: CloudVirtualMachine adds the latest version time, and
 * CloudVirtualMachineDetails adds name and host data for serialization. Both inherit Equals and
 * GetHashCode, which compare only customer, cluster and system id, so the added members never
 * affect equality or hashing.
 */
using System;
using System.Runtime.Serialization;

namespace RenvaNor.Contracts.CloudStorage.Data
{
	/// <summary>
	/// Unlike its sibling, this type has no DataContract attribute and no parameterless
	/// constructor.
	/// </summary>
	public class CloudVirtualMachine : CloudVirtualMachineIdentifier
	{
		public CloudVirtualMachine(string clusterId, string virtualMachineSystemId, DateTime latestVersionTimeStamp) : base(clusterId, virtualMachineSystemId)
		{
			LatestVersionTimeStamp = latestVersionTimeStamp;
		}

		/// <summary>
		/// Leaves LatestVersionTimeStamp at default(DateTime), which is DateTime.MinValue.
		/// </summary>
		public CloudVirtualMachine(string customerId, string clusterId, string virtualMachineSystemId) : base(customerId, clusterId, virtualMachineSystemId)
		{
		}

		public CloudVirtualMachine(string customerId, string clusterId, string virtualMachineSystemId, DateTime latestVersionTimeStamp) : base(customerId, clusterId, virtualMachineSystemId)
		{
			LatestVersionTimeStamp = latestVersionTimeStamp;
		}

		public DateTime LatestVersionTimeStamp { get; set; }
	}

	/// <summary>
	/// The base type is also a data contract, so the serialized form includes customer, cluster and
	/// system id.
	/// </summary>
	[DataContract]
	public class CloudVirtualMachineDetails : CloudVirtualMachineIdentifier
	{
		public CloudVirtualMachineDetails()
		{
		}

		public CloudVirtualMachineDetails(string customerId, string clusterId, string virtualMachineSystemId, string virtualMachineName, string hostId, string hostName) : base(customerId, clusterId, virtualMachineSystemId)
		{
			VirtualMachineName = virtualMachineName;
			HostId = hostId;
			HostName = hostName;
		}

		[DataMember]
		public string VirtualMachineName { get; set; }

		[DataMember]
		public string HostId { get; set; }

		[DataMember]
		public string HostName { get; set; }
	}
}
