using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    /// <summary>
    /// To be used by server components to make sure dedup is enabled and read all dedup servers to distribute load evenly across servers
    /// </summary>
    public interface IDedupConfigRead
    {
        /// <summary>
        /// Get dedup server
        /// </summary>
        /// <returns></returns>
        DedupService Get();
    }
}
