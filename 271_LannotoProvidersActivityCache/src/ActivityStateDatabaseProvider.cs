/*
 * Gives callers access to the activity-state context by wrapping a context factory in a Shell.
 */
using System;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Providers.Activity.Cache
{
    public class ActivityStateDatabaseProvider : IDatabaseProvider<IActivityStateUow>
    {
        private readonly IBasicFactory<IContext<IActivityStateUow>> factory;

        public ActivityStateDatabaseProvider(IBasicFactory<IContext<IActivityStateUow>> factory)
        {
            // A missing factory fails here instead of when DbContext is first read.
            if (factory == null) throw new ArgumentNullException(nameof(factory));

            this.factory = factory;
        }

        /// <summary>
        /// Each read builds a new Shell over the same factory.
        /// </summary>
        public Shell<IContext<IActivityStateUow>> DbContext => new Shell<IContext<IActivityStateUow>>(factory);
    }
}
