/*
 * Holds settings that override the defaults: product version, activation license, support
 * statistics and error report endpoints with an API key, and the limits that control how archives
 * are pruned and logs are rolled.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Overrides
{
	public class ConfigurationOverride
	{
		public string ProductVersion { get; set; }

		public string LicenseForActivation { get; set; }

		public string UrlSupportStatistics { get; set; }

		public string XApiKeySupportStatistics { get; set; }

		public string ErrorReportUploadURL { get; set; }

		public string ErrorReportDoneUrl { get; set; }

		public TimeSpan PruneAgeTimeSpan { get; set; }

		public long PruneArchiveSize { get; set; }

		public TimeSpan LogRollingTime { get; set; }

		public long LogFolderSizeTreshold { get; set; }
	}
}
