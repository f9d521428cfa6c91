/*
 * Declares start and stop for a snapshot garbage collector.
 */
namespace Lannoto.Contracts.Interfaces.VSS.Cache
{
    public interface ISnapshotGarbageCollector
    {
        void Start();
        void Stop();
    }
}
