using System.Collections.Generic;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    /// <summary>
    /// To be used with care, only from config page to manage dedup agents existence
    /// </summary>
    public interface IDedupServices
    {
        /// <summary>
        /// Gets a dedup service by id
        /// </summary>
        /// <returns></returns>
        List<DedupService> Get();
        /// <summary>
        /// This looks up a single service by id.
        /// </summary>
        DedupService Get(string id);
        /// <summary>
        /// Picks the first dedup server to be used from within the profile folder (this should be removed in the future... every backup agent should know about a dedup server it uses...)
        /// </summary>
        /// <returns></returns>
        DedupService GetFirst();
        /// <summary>
        /// Create dedup service. Regenerates and overrides id.
        /// </summary>
        /// <param name="dedupService"></param>
        /// <returns></returns>
        DedupService Create(DedupService dedupService);
        /// <summary>
        /// The batch forms of Create, Update and Delete mirror the single-item calls.
        /// </summary>
        List<DedupService> Create(List<DedupService> dedupServices);
        void Update(DedupService dedupService);
        void Update(List<DedupService> dedupServices);
        void Delete(string id);
        void Delete(List<string> ids);
    }
}
