using Lannoto.Contracts.Interfaces.Database;
using System;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
    /// <summary>
    /// Interface to model provider that gets repositories
    /// dependent on a provided database context.
    /// Allows mocking of repositories and replacement rather than instantiation
    /// of default repositories if the comparable custom repository can not be found.
    /// Support for repositories that do not have default constructors where setting a
    /// public property giving it the type is NOT possible.
    /// </summary>
    public interface IRepositoryProvider
    {
        /// <summary>
        /// factory builds the repository from the context and database when no registered
        /// repository of type T exists.
        /// </summary>
        T GetRepository<T>(Func<IDatabaseContext, IDatabase, object> factory = null)
            where T : class;


        /// <summary>
        /// Registers a repository so later GetRepository calls for T use it.
        /// </summary>
        void SetRepository<T>(T repository);
    }
}
