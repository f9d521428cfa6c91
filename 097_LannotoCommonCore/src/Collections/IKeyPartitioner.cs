/*
 * Defines how a key is assigned a partition number, alongside a PartitionSize value.
 */
namespace Lannoto.Common.Core.Collections
{
    public interface IKeyPartitioner<in TKey>
    {
        int CalcPartition(TKey key);
        
        int PartitionSize { get; }
    }
}
