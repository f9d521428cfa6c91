/*
 * Builds activity-state units of work that share the one IActivityState given to the constructor,
 * and disposes each unit the caller passes back to Release.
 */
using System;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Activity.Cache.Repositories;
using Lannoto.Providers.Activity.Cache;

namespace Lannoto.Services.Agent.Factory.Activity
{
	public class ActivityStateUowFactory : IBasicFactory<IActivityStateUow>
	{
		public ActivityStateUowFactory(IActivityState activityState)
		{
			// Rejecting null here means Create never has to check the shared state.
			if (activityState == null)
			{
				throw new ArgumentNullException("activityState");
			}

			this.activityState = activityState;
		}

		public IActivityStateUow Create()
		{
			return new ActivityStateUow(activityState);
		}

		public void Release(IActivityStateUow instance)
		{
			// A null instance throws NullReferenceException here.
			instance.Dispose();
		}
		private readonly IActivityState activityState;
	}
}
