using System;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Activity.Cache;

namespace Lannoto.Services.Agent.Factory.Activity
{
    /// <summary>
    /// Provides instances of <see cref="ActivityStateContext"/> context.
    /// </summary>
    public class ActivityStateContextFactory: IBasicFactory<IContext<IActivityStateUow>>
    {
        /// <summary>
        /// State of activity.
        /// </summary>
        private readonly IBasicFactory<IActivityStateUow> activityStateUow;

        /// <summary>
        /// Instantiates <see cref="ActivityStateContextFactory"/> factory.
        /// </summary>
        /// <param name="activityStateUow">State of activity.</param>
        public ActivityStateContextFactory(IBasicFactory<IActivityStateUow> activityStateUow)
        {
            if (activityStateUow == null)
            {
                throw new ArgumentNullException(nameof(activityStateUow));
            }

            this.activityStateUow = activityStateUow;
        }

        /// <summary>
        /// Creates instance of <see cref="ActivityStateContext"/> context.
        /// </summary>
        /// <returns>Instance of <see cref="ActivityStateContext"/> context.</returns>
        public IContext<IActivityStateUow> Create()
        {
            // Each call creates a new context over the shared unit-of-work factory.
            return new ActivityStateContext(uowFactory: this.activityStateUow);
        }
        public void Release(IContext<IActivityStateUow> instance)
        {
            // Release disposes the context, so callers must not reuse it after handing it back.
            instance.Dispose();
        }
    }
}
