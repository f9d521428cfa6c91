/*
 * Declares the store for archived jobs: Insert, Update and UpsertJobAsSkipped take a live Job and
 * return a string, while reads return ArchivedJob records looked up by archived-job id or by job
 * id.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.HistoryCache
{
    public interface IArchivedJobProvider
    {
        int CountAll();
        
        string Insert(Vmb.SharedContracts.Data.Jobs.Job job);

        string Update(Vmb.SharedContracts.Data.Jobs.Job job);

        void UpdateSubOperationType(string ArchivedJobId, Vmb.SharedContracts.Data.Jobs.JobSubOperationType subOperationType);

        string UpsertJobAsSkipped(Vmb.SharedContracts.Data.Jobs.Job job, Vmb.SharedContracts.Data.Controllers.BaseResult result);

        /// <summary>
        /// limit is nullable; null passes no limit.
        /// </summary>
        List<Contracts.Data.Jobs.ArchivedJob> Get(int? limit = null);

        /// <summary>
        /// Looks up by archived-job id; GetByJobId below looks up by the job's own id, so the two
        /// keys are not interchangeable.
        /// </summary>
        Contracts.Data.Jobs.ArchivedJob Get(string archivedJobId);

        Contracts.Data.Jobs.ArchivedJob GetByJobId(string jobId);

        Contracts.Data.Jobs.ArchivedJob GetJobResult(string jobId);

        List<Contracts.Data.Jobs.ArchivedJob> GetJobResult(List<string> jobIds);

        List<Contracts.Data.Jobs.ArchivedJob> GetInProgress();

        /// <summary>
        /// Deletes by archived-job ids, while the DeleteByJobId overloads key on job ids.
        /// </summary>
        void Delete(List<string> archivedJobIds);

        void DeleteByJobId(string jobId);

        void DeleteByJobId(List<string> jobIds);
    }
}
