/*
 * Declares a store of ProgressContainer entries. It can read all entries or one by job id, upsert
 * one entry or a list, and delete by object, by id or by list. It also has keep-alive calls for a
 * list of job ids, one of which returns missingJobIds through an out list, and a stale-state sweep
 * that returns a list.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.Interfaces.Activity.Cache.Repositories
{
    public interface IActivityState
    {
        List<ProgressContainer> Get();
        ProgressContainer Get(string jobId);
        void Upsert(ProgressContainer progressContainer);
        void Upsert(List<ProgressContainer> progressContainers);
        void Delete(ProgressContainer progressContainer);
        void Delete(string jobId);
        void Delete(List<ProgressContainer> progressContainers);

        void KeepAlive(List<string> jobIds);
        void KeepAlive(List<string> jobIds, out List<string> missingJobIds);

        List<ProgressContainer> ClearStaleActivityState();

    }
}
