/*
 * Names the concurrency kinds, and EnumMember on each value lets DataContract serialization carry
 * all five.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Managers
{
	[DataContract]
	public enum ConcurrencyType
	{
		[EnumMember]
		MainQueue,

		[EnumMember]
		VirtualMachineLevelConcurrency,

		[EnumMember]
		HostLevelConcurrency,

		[EnumMember]
		ClusterLevelConcurrency,

		[EnumMember]
		RetentionCleanupConcurrency
	}
}
