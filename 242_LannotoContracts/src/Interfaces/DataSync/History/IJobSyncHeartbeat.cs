/*
 * Exposes only Start and Stop for the job sync heartbeat.
 */
namespace Lannoto.Contracts.Interfaces.DataSync.History
{
    public interface IJobSyncHeartbeat
    {
        void Start();
        void Stop();
    }
}
