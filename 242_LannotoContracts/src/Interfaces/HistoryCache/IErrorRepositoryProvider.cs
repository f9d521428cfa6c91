/*
 * Declares a store of ErrorMessage records: insert one, read all or by job id with an optional
 * limit, count, and delete by id list.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.HistoryCache
{
    public interface IErrorRepositoryProvider
    {
        int CountAll();

        List<Contracts.Data.Messages.ErrorMessage> Get(int? limit = null);

        List<Contracts.Data.Messages.ErrorMessage> GetByJobId(string jobId);

        string Insert(Contracts.Data.Messages.ErrorMessage errorMessage);

        void Delete(List<string> ids);
    }
}
