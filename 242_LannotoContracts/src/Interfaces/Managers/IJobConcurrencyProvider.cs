/*
 * Handles job concurrency: an identifier per job, a host's maximum read through the configuration
 * database, whether that maximum is reached given the job manager, and a settable VMware limit.
 */
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Managers {
    public interface IJobConcurrencyProvider {
        string GetConcurrencyIdentifier(Job job);

        int GetHostMaxConcurrency(Job job, IDatabaseProvider<IConfigurationUow> configProvider);

        bool MaxConcurrencyReached(Job job, IJobManager jobManager, IDatabaseProvider<IConfigurationUow> configurationProvider);

        void SetMaxVmwareConcurrency(int limit);
    }
}
