/*
 * Tests connections to regular, non-immutable S3 locations on top of the cloud test flow. Any
 * provider other than Backblaze must have versioning off. A Backblaze bucket must have file lock
 * off and exactly one lifecycle rule that deletes hidden versions after one day. MFA delete is
 * rejected for every provider. S3 HTTP failures raised by the container test get specific error
 * info attached before they are rethrown. The immutable subclass reuses this class's stored
 * location and its container error mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses.Models;
using Lannoto.Store.Foundation.Providers.S3.Helpers;
using Amazon.S3;
using Lannoto.Store.Foundation.Providers.Resource.Properties;

namespace Lannoto.Store.Foundation.Providers.S3
{
	internal class S3TestConnection : CloudTestConnection
	{
		/// <summary>
		/// Cast once in the constructor, so a location that is not an S3BackupLocation fails at
		/// construction. The subclass reads credentials and bucket name from it.
		/// </summary>
		internal readonly S3BackupLocation _s3BackLocation;

		public S3TestConnection(IBackupLocationManager backupLocationManager, IBackupLocationApi backupLocationApi,
		                        TestConnectionPathProvider pathProvider, BackupLocation backupLocation)
			: base(backupLocationManager, backupLocationApi, pathProvider, backupLocation) => _s3BackLocation = (S3BackupLocation)backupLocation;

		/// <summary>
		/// Versioning: Backblaze buckets need a lifecycle rule that keeps only the last version, every other s3-provider must not have versioning Enabled (MFA Delete can not be Enabled in any case)
		/// </summary>
		protected override void TestContainerVersioning(BucketVersioningStatus status)
		{
			// For Backblaze, an enabled versioning flag is not rejected. The lifecycle rule check
			// takes the place of that test.
			if (BackblazeHelper.IsBackblaze(_s3BackLocation))
			{
				CheckBackblazeLifecycleToKeepLastVersion();
			}
			else if (status.HasFlag(BucketVersioningStatus.VersioningEnabled))
			{
				throw new LannotoError(nameof(Resources.S3BucketVersioningEnabled), typeof(Resources));
			}

			if (status.HasFlag(BucketVersioningStatus.MFADelete))
			{
				throw new LannotoError(nameof(Resources.S3MFADeleteEnabled), typeof(Resources));
			}
		}

		protected override void TestContainer(IList<Exception> failures)
		{
			// Catch order matters because the first matching filter wins. The Backblaze forbidden
			// case must precede the generic forbidden case. Each S3 case attaches error info and
			// rethrows.
			var isBackblaze = BackblazeHelper.IsBackblaze(_s3BackLocation);
			try
			{
				base.TestContainer(failures);
			}
			catch (AmazonS3Exception e) when (isBackblaze && e.StatusCode == System.Net.HttpStatusCode.Forbidden)
			{
				e.Add(new ErrorInfo(nameof(Resources.BackblazeConnectionForbidden), typeof(Resources)));
				throw;
			}
			catch (AmazonS3Exception e) when (e.StatusCode == System.Net.HttpStatusCode.Forbidden)
			{
				e.Add(new ErrorInfo(nameof(Resources.S3InvalidCredentials), typeof(Resources)));
				throw;
			}
			catch (AmazonS3Exception e) when (e.StatusCode == System.Net.HttpStatusCode.Moved)
			{
				e.Add(new ErrorInfo(nameof(Resources.S3InvalidRegion), typeof(Resources)));
				throw;
			}
			catch (AmazonS3Exception e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
			{
				e.Add(new ErrorInfo(nameof(Resources.S3InvalidBucketName), typeof(Resources)));
				throw;
			}
			catch (LannotoError err)
			{
				// A LannotoError is added to failures and not rethrown, so TestContainer returns
				// normally and lets later tests run.
				failures.Add(err);
			}
		}

		private void CheckBackblazeLifecycleToKeepLastVersion()
		{
			var client = new BackblazeNativeApi(_s3BackLocation.AccessKey, _s3BackLocation.Secret);
			var bucket = client.GetBucketInfo(_s3BackLocation.BucketName);
			if (bucket == null)
			{
				throw new LannotoError(nameof(Resources.S3InvalidBucketName), typeof(Resources));
			}

			// Here an enabled lock is the failure, and a null configuration counts as not enabled.
			if (bucket.FileLockConfiguration?.Value?.IsFileLockEnabled == true)
			{
				throw new LannotoError(nameof(Resources.BackblazeObjectlockingEnabled), typeof(Resources));
			}

			// Rule should remove all previous versions 1 day after creating a newer version
			var singleLifecycleRuleToRemoveOlderVersions =
				new LifecycleRules {DaysFromHidingToDeleting = 1, DaysFromUploadingToHiding = null, FileNamePrefix = string.Empty};
			// SingleOrDefault throws if there are two or more rules, and returns null when there
			// are none, which never equals the expected rule. One rule passes only if
			// LifecycleRules equality matches 1 day from hiding to deleting, no upload-to-hiding
			// days and an empty prefix.
			if (!Equals(bucket.LifecycleRules.SingleOrDefault(), singleLifecycleRuleToRemoveOlderVersions))
			{
				throw new LannotoError(nameof(Resources.S3BucketLifecycleNotLastVersionOnly), typeof(Resources));
			}
		}
	}
}
