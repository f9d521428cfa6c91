/*
 * Derives an object's keep-until time from the session start plus the retention period, so every
 * read from one provider gives the same deadline.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.Retention.ObjectLifetime
{
	internal class BackupObjectLifetimeProvider : IObjectLifetimeProvider, IRenderableAsProperties
	{
		private readonly IObjectRetentionPolicy _retentionPolicy;
		private readonly OperationDescriptor _sessionDescriptor;

		public BackupObjectLifetimeProvider(IObjectRetentionPolicy retentionPolicy, OperationDescriptor sessionDescriptor)
		{
			_retentionPolicy = retentionPolicy;
			_sessionDescriptor = sessionDescriptor;
			// Traces itself through RenderTo, which reads KeepUntil, so both fields must be set
			// before this line.
			Tracer.Debug("ObjectLifetimeProvider", this);
		}

		public DateTime? KeepUntil
		{
			get
			{
				if (_retentionPolicy.RetentionPeriod == null)
				{
					return null;
				}

				// Example: a session starting at 10:00 UTC with a 30-day period keeps objects
				// until 10:00 UTC thirty days later.
				return _sessionDescriptor.OperationStartTimeUtc + _retentionPolicy.RetentionPeriod.Value;
			}
		}

		public void RenderTo(IDictionary<string, object> props)
		{
			props["KeepUntil"] = KeepUntil;
		}
	}
}
