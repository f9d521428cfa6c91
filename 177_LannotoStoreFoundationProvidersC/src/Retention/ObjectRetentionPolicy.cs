/*
 * Two retention policies: one takes its period from the cloud backup location, and the other has
 * no period, so lifetime providers built on it return null.
 */
using System;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers.Common.Retention
{
	public class ImmutableObjectRetentionPolicy : IObjectRetentionPolicy
	{
		private readonly ICloudBackupLocation _backupLocation;

		public ImmutableObjectRetentionPolicy(ICloudBackupLocation backupLocation)
		{
			_backupLocation = backupLocation;
		}

		/// <summary>
		/// Requires RetentionPeriod to have a value, and reads the current truncated UTC time on
		/// each access.
		/// </summary>
		public DateTime KeepUntil => TimeUtils.TruncatedUtcNow + RetentionPeriod.Value;
		public TimeSpan? RetentionPeriod => _backupLocation.RetentionPeriod.Value;
	}

	internal class MutableObjectRetentionPolicy : IObjectRetentionPolicy
	{
		public TimeSpan? RetentionPeriod => null;
	}
}
