using Lannoto.Common.Database.Contract.Interface;

namespace Lannoto.Common.Database.Contract
{
    /// <summary>
    /// Base of a store's repositories: commands come from the context, so they join its open
    /// transaction, and statements are written with the database's query builder.
    /// </summary>
    public abstract class Repository<TUow>
    {
        protected readonly IBaseContext<TUow> context;
        protected readonly IDatabase database;
        protected readonly IRepositoryProvider<TUow> repositoryProvider;

        protected Repository(IBaseContext<TUow> context, IDatabase database, IRepositoryProvider<TUow> repositoryProvider)
        {
            this.context = context;
            this.database = database;
            this.repositoryProvider = repositoryProvider;
        }
    }
}
