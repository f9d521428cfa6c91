/*
 * Unit of work that exposes one activity-state repository. Its Dispose does nothing, so lock
 * release and returning the unit happen in ActivityStateContext.Dispose.
 */
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Activity.Cache.Repositories;
using System;

namespace Lannoto.Providers.Activity.Cache
{
    public class ActivityStateUow : IActivityStateUow
    {
        public ActivityStateUow(IActivityState activityState)
        {
            if (activityState == null) throw new ArgumentNullException(nameof(activityState));

            ActivityState = activityState;
        }

        public IActivityState ActivityState { get; }

        public void Dispose()
        {
        }
    }
}
