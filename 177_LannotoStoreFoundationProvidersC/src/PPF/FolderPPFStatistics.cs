/*
 * Folder PPF statistics holding one used-frame count, serialized as MessagePack. Clone copies that
 * count into a new instance, and RenderTo exposes it for tracing.
 */
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using MessagePack;

namespace Lannoto.Store.Foundation.Providers.Common.PPF
{
	[MessagePackObject]
	public class FolderPPFStatistics : IPPFStatistics, IRenderableAsProperties
	{
		[Key(0)]
		public ulong NumberOfUsedFrames;

		public FolderPPFStatistics(ulong numberOfUsedFrames)
		{
			NumberOfUsedFrames = numberOfUsedFrames;
		}

		public IPPFStatistics Clone()
		{
			return new FolderPPFStatistics(NumberOfUsedFrames);
		}

		public void RenderTo(IDictionary<string, object> props)
		{
			props[nameof(NumberOfUsedFrames)] = NumberOfUsedFrames;
		}
	}
}
