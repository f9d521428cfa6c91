/*
 * Declares reads and writes of archived job history. It reads the last successful backup for a
 * cluster VM, and it records job errors, completions and failures asynchronously as Tasks. Each
 * write takes a flag, passed explicitly, for what to do when it fails.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;

namespace Lannoto.Contracts.Interfaces.DataSync.History
{
    public interface IJobArchivedSync
    {
        ArchivedJob GetLastSuccessfulBackup(ClusterVmIdentifier clusterVmIdentifier);
        Task AddJobErrors(List<ErrorMessage> errorMessages, bool updateCacheIfFailed);
        Task MarkJobsAsCompleted(List<Job> jobs, bool updateCacheIfFailed);
        Task JobFailed(List<Job> jobs, List<ErrorMessage> errorMessages, bool saveErrorMessageIfFailed);
    }
}
