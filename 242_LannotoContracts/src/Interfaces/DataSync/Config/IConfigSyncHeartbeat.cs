/*
 * Exposes only Start and Stop for the configuration sync heartbeat.
 */
namespace Lannoto.Contracts.Interfaces.DataSync.Config
{
    public interface IConfigSyncHeartbeat
    {
        void Start();
        void Stop();
    }
}
