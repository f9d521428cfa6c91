/*
 * Combinable tracker option bits: option flags use the low bits, logging flags the two highest
 * bits of the uint.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Cbt
{
	using System;

	[Flags]
	public enum VssTrackerFlags : uint
	{
		None = 0,

		UseExtendedIndexBehavior = 1,

		DebugLogging = 0x40000000,

		TraceLogging = 0x80000000,

		Debug = DebugLogging,

		DisableOptimizations = 2,

		DebugAndDisableOptimizations = Debug | DisableOptimizations
	}
}
