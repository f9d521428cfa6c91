/*
 * Declares a job store whose members mirror IArchivedJobProvider, except that reads return the
 * live Job type instead of ArchivedJob and there is no Delete by record ids.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.HistoryCache
{
    public interface IJobCache
    {
        int CountAll();

        string Insert(Vmb.SharedContracts.Data.Jobs.Job job);

        string Update(Vmb.SharedContracts.Data.Jobs.Job job);

        void UpdateSubOperationType(string ArchivedJobId, Vmb.SharedContracts.Data.Jobs.JobSubOperationType subOperationType);

        string UpsertJobAsSkipped(Vmb.SharedContracts.Data.Jobs.Job job, Vmb.SharedContracts.Data.Controllers.BaseResult result);

        List<Vmb.SharedContracts.Data.Jobs.Job> Get(int? limit = null);

        /// <summary>
        /// The parameter is named as an archived-job id, yet the result is a Job.
        /// </summary>
        Vmb.SharedContracts.Data.Jobs.Job Get(string archivedJobId);

        List<Vmb.SharedContracts.Data.Jobs.Job> GetInProgress();

        void DeleteByJobId(string jobId);

        void DeleteByJobId(List<string> jobIds);
    }
}
