/*
 * Computes keep-until as the truncated current UTC time plus the retention period, recomputed on
 * every read, or null when the policy has no period.
 */
using System;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Common.Tracing;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers.Common.Retention.ObjectLifetime
{
	internal class DefaultObjectLifetimeProvider : IObjectLifetimeProvider
	{
		private readonly IObjectRetentionPolicy retentionPolicy;

		public DefaultObjectLifetimeProvider(IObjectRetentionPolicy retentionPolicy)
		{
			this.retentionPolicy = retentionPolicy;
			Tracer.Debug(FormattableString.Invariant($"ObjectLifetimeProvider is now + {retentionPolicy.RetentionPeriod?.ToString() ?? "<null>"}"));
		}

		public DateTime? KeepUntil
		{
			get
			{
				if (retentionPolicy.RetentionPeriod == null)
				{
					return null;
				}

				// Unlike the session-based provider, two reads taken moments apart can return
				// different values.
				return TimeUtils.TruncatedUtcNow + retentionPolicy.RetentionPeriod.Value;
			}
		}
	}
}
