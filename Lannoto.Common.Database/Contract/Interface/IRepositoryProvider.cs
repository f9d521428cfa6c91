using System;

namespace Lannoto.Common.Database.Contract.Interface
{
    /// <summary>
    /// Builds and caches the repositories of one store context, one instance per repository type.
    /// </summary>
    public interface IRepositoryProvider<TUow>
    {
        IDatabase Database { get; set; }

        IBaseContext<TUow> DbContext { get; set; }

        /// <summary>
        /// The cached repository of type T, else one made by factory (or the registered factory)
        /// from DbContext and Database.
        /// </summary>
        T GetRepository<T>(Func<IBaseContext<TUow>, IDatabase, object> factory = null) where T : class;

        void SetRepository<T>(T repository);
    }
}
