/*
 * Declares PPF verification with a blacklist update, and purging of the temporary folder.
 */
namespace Lannoto.Store.Foundation.Contracts.HealthMonitor
{
    public interface IHealthMonitor
    {
        bool VerifyPpfAndUpdateBlacklist(AnalyzePpfParameters parameters);
        void PurgeTemporaryFolder();
    }
}
