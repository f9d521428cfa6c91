using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Activity.Cache;
using Lannoto.Providers.Activity.Cache.Repositories;

namespace Lannoto.Services.Agent.Factory.Activity
{
    /// <summary>
    /// Temporary class to facilitate database instance creation until a more "cleaner" way to do it is put to place.
    /// </summary>
    public static class ActivityDatabaseFactory
    {
        /// <summary>
        /// Generates <see cref="ActivityStateDatabase"/> database provider.
        /// </summary>
        /// <returns>Instance of <see cref="ActivityStateDatabase"/> database provider.</returns>
        public static IDatabaseProvider<IActivityStateUow> BuildDatabase()
        {
            // The chain is built from the inside out: database, repository, unit-of-work factory,
            // context factory, provider. Each constructor shown rejects a null argument.
            return
                new ActivityStateDatabaseProvider(
                    contextFactory:
                    new ActivityStateContextFactory(
                        activityStateUow:
                        new ActivityStateUowFactory(
                            activityState:
                                new Providers.Activity.Cache.Repositories.ActivityState(
                                    activityStateDatabase: new ActivityStateDatabase()))));
        }
    }
}
