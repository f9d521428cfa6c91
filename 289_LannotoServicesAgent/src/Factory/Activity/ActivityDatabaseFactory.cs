/*
 * Builds the activity-state database provider. BuildDatabase nests a new ActivityStateDatabase
 * inside an ActivityState, a unit-of-work factory and a context factory, then hands that chain to
 * ActivityStateDatabaseProvider. ActivityStateContextFactory gives each Create call a new
 * ActivityStateContext that shares the one unit-of-work factory from its constructor, and Release
 * disposes the context.
 */
using System;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Activity.Cache;
using Lannoto.Providers.Activity.Cache.Repositories;

namespace Lannoto.Services.Agent.Factory.Activity
{
    public static class ActivityDatabaseFactory
    {
        public static IDatabaseProvider<IActivityStateUow> BuildDatabase()
        {
            return new ActivityStateDatabaseProvider(
                new ActivityStateContextFactory(new ActivityStateUowFactory(new ActivityState(new ActivityStateDatabase())))
                );
        }
    }

    public class ActivityStateContextFactory : IBasicFactory<IContext<IActivityStateUow>>
    {
        private readonly IBasicFactory<IActivityStateUow> activityStateUow;

        public ActivityStateContextFactory(IBasicFactory<IActivityStateUow> activityStateUow)
        {
            // Checking here makes a missing unit-of-work factory fail when the factory is built,
            // not on the first Create.
            if (activityStateUow == null)
            {
                throw new ArgumentNullException(nameof(activityStateUow));
            }

            this.activityStateUow = activityStateUow;
        }

        public IContext<IActivityStateUow> Create()
        {
            return new ActivityStateContext(this.activityStateUow);
        }

        public void Release(IContext<IActivityStateUow> instance)
        {
            // Release expects a non-null instance; passing null throws NullReferenceException.
            instance.Dispose();
        }
    }
}
