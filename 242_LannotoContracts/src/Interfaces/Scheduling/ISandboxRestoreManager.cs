/*
 * Declares start, stop and a purge of old successful sandbox restores.
 */
namespace Lannoto.Contracts.Interfaces.Scheduling
{
    public interface ISandboxRestoreManager
    {
        void Start();
        void Stop();
        void DeleteOldSuccessfulSandboxRestores();
    }
}
