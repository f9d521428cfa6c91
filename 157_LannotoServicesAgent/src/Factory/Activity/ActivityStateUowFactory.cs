using System;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Activity.Cache.Repositories;
using Lannoto.Providers.Activity.Cache;

namespace Lannoto.Services.Agent.Factory.Activity
{
    /// <summary>
    /// Factory for <see cref="ActivityStateUow"/> unit of work database class.
    /// </summary>
    public class ActivityStateUowFactory : IBasicFactory<IActivityStateUow>
    {
        /// <summary>
        /// <see cref="ActivityStateUow"/> unit of work database type class.
        /// </summary>
        private readonly IActivityState activityState;

        /// <summary>
        /// Instantiates <see cref="ActivityStateUowFactory"/> database.
        /// </summary>
        /// <param name="activityState">Repository <see cref="ActivityState"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="activityState"/> object is null.</exception>
        public ActivityStateUowFactory(IActivityState activityState)
        {
            if (activityState == null)
            {
                throw new ArgumentNullException(nameof(activityState));
            }

            this.activityState = activityState;
        }

        /// <summary>
        /// Creates state of activity database UnitOfWork <see cref="ActivityStateUow"/>.
        /// </summary>
        /// <returns>State of activity interface.</returns>
        public IActivityStateUow Create()
        {
            // Every unit of work wraps the same repository instance passed to the constructor.
            return new ActivityStateUow(this.activityState);
        }
        public void Release(IActivityStateUow instance)
        {
            // Disposing the unit of work ends it. It must not be used after release.
            instance.Dispose();
        }
    }
}
