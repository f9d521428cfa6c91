/*
 * MessagePack union keys 0 and 1 deserialize statistics as folder or cloud types.
 */
using MessagePack;

namespace Lannoto.Store.Foundation.Providers.Common.PPF
{
    [Union(0, typeof(FolderPPFStatistics))]
    [Union(1, typeof(CloudPPFStatistics))]
    public interface IPPFStatistics
    {
        IPPFStatistics Clone();
    }
}
