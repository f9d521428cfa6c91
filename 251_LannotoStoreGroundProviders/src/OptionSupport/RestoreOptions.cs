/*
 * Holds two limits, ExpandFileLimit and MaximumCorruptedBlocks, with defaults of 1073741824 and
 * 256; Validate requires each to be at least 1 after the base checks.
 */
using System.Runtime.Serialization;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
	[DataContract]
	public class RestoreOptions : BaseOptions, Lannoto.Store.Contracts.OptionSupport.IRestoreOptions, Lannoto.Store.Contracts.OptionSupport.IOptions
	{
		[DataMember]
		public long ExpandFileLimit { get; set; }

		[DataMember]
		public int MaximumCorruptedBlocks { get; set; }

		protected override void Initialize()
		{
			base.Initialize();
			ExpandFileLimit = 1073741824L;
			MaximumCorruptedBlocks = 256;
		}

		protected override void Validate()
		{
			base.Validate();
			// Zero is rejected, so neither limit can be switched off by setting it to 0.
			CheckGreaterThanOrEqual(ExpandFileLimit, 1L, "ExpandFileLimit");
			CheckGreaterThanOrEqual(MaximumCorruptedBlocks, 1, "MaximumCorruptedBlocks");
		}
	}
}
