/*
 * Identifies a virtual machine by customer, cluster and system id, and serves as a dictionary key
 * in GetRealmsForVirtualMachines. Equals and GetHashCode both ignore case and treat a null member
 * as matching only null, so the two stay consistent.
 */
using System;
using System.Runtime.Serialization;

namespace RenvaNor.Contracts.CloudStorage.Data
{
	[DataContract]
	public class CloudVirtualMachineIdentifier
	{
		[DataMember]
		public string VirtualMachineSystemId { get; set; }
		[DataMember]
		public string ClusterId { get; set; }
		[DataMember]
		public string CustomerId { get; set; }

		public CloudVirtualMachineIdentifier()
		{
		}

		/// <summary>
		/// Leaves CustomerId null, so such an instance equals only identifiers whose CustomerId is
		/// also null.
		/// </summary>
		public CloudVirtualMachineIdentifier(string clusterId, string virtualMachineSystemId)
		{
			this.ClusterId = clusterId;
			this.VirtualMachineSystemId = virtualMachineSystemId;
		}

		public CloudVirtualMachineIdentifier(string customerId, string clusterId, string virtualMachineSystemId)
		{
			this.CustomerId = customerId;
			this.ClusterId = clusterId;
			this.VirtualMachineSystemId = virtualMachineSystemId;
		}

		public override string ToString()
		{
			// Null members print as empty, so cluster "c1", system "vm1" and no customer give
			// "|c1|vm1".
			return CustomerId + "|" + ClusterId + "|" + VirtualMachineSystemId;
		}

		public override bool Equals(object other)
		{
			CloudVirtualMachineIdentifier otherID = other as CloudVirtualMachineIdentifier;
			if (otherID == null)
			{
				return false;
			}

			return string.Equals(VirtualMachineSystemId, otherID.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(ClusterId, otherID.ClusterId, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(CustomerId, otherID.CustomerId, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Uses the same case-insensitive comparer as Equals, so "VM1" and "vm1" hash
				// alike. A null member contributes 0, and unchecked lets the multiply-by-397
				// combining wrap silently on overflow.
				int result = (VirtualMachineSystemId != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(VirtualMachineSystemId) : 0);
				result = (result * 397) ^ (ClusterId != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(ClusterId) : 0);
				result = (result * 397) ^ (CustomerId != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(CustomerId) : 0);
				return result;
			}
		}
	}
}
