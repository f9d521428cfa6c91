/*
 * Groups the size, count, space and optimization limits with their defaults and range checks.
 * Initialize assigns every member, FrozenPPFs included, after the base defaults, and Validate
 * checks all of them except FrozenPPFs after the base checks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
	[DataContract]
	public class PPFOptions : BaseOptions, IPPFOptions, Lannoto.Store.Contracts.OptionSupport.IOptions
	{
		[DataMember]
		public ulong MaxSize { get; set; }

		[DataMember]
		public int MaxPPFsPerFolderRealm { get; set; }

		[DataMember]
		public int MaxPPFsPerCloudRealm { get; set; }

		[DataMember]
		public ulong UsableSpaceThreshold { get; set; }

		[DataMember]
		public ulong SpaceReclamationThreshold { get; set; }

		[DataMember]
		public double OptimizationFreeFrameFraction { get; set; }

		[DataMember]
		public WriteThroughMode WriteThrough { get; set; }

		[DataMember]
		public int OptimizationBatchSize { get; set; }

		[DataMember]
		public IEnumerable<FrozenPPFInfo> FrozenPPFs { get; set; }

		[DataMember]
		public long ExpandStreamIncrement { get; set; }

		[DataMember]
		public long ExpandStreamMargin { get; set; }

		[DataMember]
		public int ReadonlyPPFConcurrency { get; set; }

		protected override void Initialize()
		{
			base.Initialize();
			MaxSize = 107374182400uL;
			MaxPPFsPerFolderRealm = 100;
			MaxPPFsPerCloudRealm = 100;
			UsableSpaceThreshold = 524288000uL;
			SpaceReclamationThreshold = 5368709120uL;
			OptimizationFreeFrameFraction = 0.1;
			WriteThrough = WriteThroughMode.Always;
			OptimizationBatchSize = 128;
			// Null means no frozen entries by default; Validate never looks at this list, so null
			// and an empty sequence both pass.
			FrozenPPFs = null;
			ExpandStreamIncrement = 1073741824L;
			ExpandStreamMargin = 31457280L;
			ReadonlyPPFConcurrency = 10;
		}

		protected override void Validate()
		{
			base.Validate();
			// MaxSize may not go below 10485760; the default 107374182400 is far above that floor.
			CheckGreaterThanOrEqual(MaxSize, 10485760uL, "MaxSize");
			CheckGreaterThanOrEqual(MaxPPFsPerFolderRealm, 1, "MaxPPFsPerFolderRealm");
			CheckGreaterThanOrEqual(MaxPPFsPerCloudRealm, 1, "MaxPPFsPerCloudRealm");
			CheckGreaterThanOrEqual(UsableSpaceThreshold, 0uL, "UsableSpaceThreshold");
			CheckGreaterThanOrEqual(SpaceReclamationThreshold, 0uL, "SpaceReclamationThreshold");
			// Both bounds are inclusive: 0.0 and 100.0 pass, 100.01 does not.
			CheckBetweenInclusive(OptimizationFreeFrameFraction, 0.0, 100.0, "OptimizationFreeFrameFraction");
			// Rejects a value that is not a declared WriteThroughMode member, such as an
			// out-of-range integer cast to the enum; the name reported is "WriteThroughMode", not
			// the property name.
			CheckEnumDefined(WriteThrough, "WriteThroughMode");
			// The batch size must lie in 1..16384 inclusive; the default 128 does.
			CheckBetweenInclusive(OptimizationBatchSize, 1, 16384, "OptimizationBatchSize");
			CheckGreaterThanOrEqual(ExpandStreamIncrement, 0L, "ExpandStreamIncrement");
			CheckGreaterThanOrEqual(ExpandStreamMargin, 0L, "ExpandStreamMargin");
			CheckGreaterThanOrEqual(ReadonlyPPFConcurrency, 1, "ReadonlyPPFConcurrency");
		}
	}
}
