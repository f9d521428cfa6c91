/*
 * Tests the connection to an S3 location that must hold immutable, object-locked data, reusing the
 * base S3 test flow with the versioning rule reversed. Versioning must be on and MFA delete off. A
 * Backblaze bucket must also have file lock enabled and no lifecycle rules. The I/O test uploads a
 * locked object, reads it back and compares it byte for byte, deletes it, and expects two versions
 * to remain. Server clock discrepancy is attached to rejected uploads and is checked again after
 * the other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses.Models;
using Lannoto.Store.Foundation.Providers.S3.Helpers;
using Lannoto.Store.Utils;
using Amazon.S3;
using Lannoto.Store.Foundation.Providers.Resource.Properties;

namespace Lannoto.Store.Foundation.Providers.S3
{
	internal sealed class S3ImmutableTestConnection : S3TestConnection
	{
		public S3ImmutableTestConnection(IBackupLocationManager backupLocationManager, IBackupLocationApi backupLocationApi,
		                                 TestConnectionPathProvider pathProvider, BackupLocation backupLocation)
			: base(backupLocationManager, backupLocationApi, pathProvider, backupLocation)
		{
		}

		/// <summary>
		/// Versioning has to be enabled. There can not be MFA delete enabled.
		/// </summary>
		protected override void TestContainerVersioning(BucketVersioningStatus status)
		{
			// Backblaze is checked through its native API before the status flags are looked at,
			// so a Backblaze configuration problem is reported ahead of the versioning errors.
			if (BackblazeHelper.IsBackblaze(_s3BackLocation))
			{
				CheckBackblazeLifecycleIsKeepAllVersions();
			}

			// The status is a flags value, so VersioningEnabled and MFADelete are tested
			// independently. Versioning enabled with MFA delete set fails on the second check.
			if (!status.HasFlag(BucketVersioningStatus.VersioningEnabled))
			{
				throw new LannotoError(nameof(Resources.S3BucketVersioningDisabled), typeof(Resources));
			}

			if (status.HasFlag(BucketVersioningStatus.MFADelete))
			{
				throw new LannotoError(nameof(Resources.S3MFADeleteEnabled), typeof(Resources));
			}
		}

		protected override void TestIOCore(string key, byte[] src)
		{
			string[] versions;
			using (var ms = new MemoryStream(src))
			{
				var isBackBlaze = BackblazeHelper.IsBackblaze(_s3BackLocation);
				try
				{
					// KeepUntil is set to the truncated current UTC time plus ImmutablePeriod, so
					// the uploaded test object stays locked for that period.
					var putObjectRequest = new PutObjectRequest(key, ms, false)
					                       {KeepUntil = TimeUtils.TruncatedUtcNow + ImmutablePeriod};
					_backupLocationApi.PutObject(putObjectRequest);
				}
				catch (AmazonS3Exception e) when (e.ErrorCode == "ObjectLockNotEnabled" || 
					isBackBlaze && e.ErrorCode == "InvalidArgument" &&
					e.Message.Equals("Bucket is missing Object Lock Configuration"))
				{
					// This filter must stay above the next catch. Backblaze reports a bucket
					// without Object Lock as InvalidArgument with this exact message, which the
					// broader InvalidArgument filter below would otherwise catch.
					e.Add(new ErrorInfo(nameof(Resources.S3ObjectLockingDisabled), typeof(Resources)));
					throw;
				}
				catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.Forbidden ||
				                                  e.ErrorCode == "InvalidArgument")
				{
					// For forbidden or other InvalidArgument responses, the clock discrepancy info
					// is attached only when one is found. The original exception is rethrown in
					// both cases.
					var serverClockDiscrepancyInfo = TestServerClockDiscrepancy();
					if (serverClockDiscrepancyInfo != null)
					{
						e.Add(serverClockDiscrepancyInfo);
					}

					throw;
				}
			}

			using (var stream = _backupLocationApi.GetObject(key, false).Stream)
			{
				// The buffer is sized from stream.Length and filled by ReadFull, then compared
				// with the uploaded bytes.
				var downloaded = new byte[stream.Length];
				stream.ReadFull(downloaded, 0, downloaded.Length);

				if (!Lannoto.Common.Core.Collections.ByteArray.EqualityComparer.Equals(downloaded, src))
				{
					var msg = "Data mismatch between uploaded and downloaded object " + key;
					var dict = new Dictionary<string, byte[]>
					           {
						           {"Expected", src},
						           {"Received", downloaded}
					           };
					// Both byte arrays are traced under Expected and Received before the mismatch
					// is thrown.
					Tracer.Error(msg, dict, this);
					throw new InvalidOperationException(msg);
				}
			}

			// On a versioned bucket, deleting without a version id adds a delete marker and keeps
			// the data, so the listing should hold the uploaded version plus the marker. Any count
			// other than 2 fails.
			_backupLocationApi.DeleteObject(key);
			versions = _backupLocationApi.ListVersionsDesc(key).ToArray();
			if (versions.Length != 2)
			{
				throw new InvalidOperationException(string.Format("Expected version count for key {0}: 2, actual: {1}", key, versions.Length));
			}
		}

		protected override void TestTheRestCore()
		{
			base.TestTheRestCore();
			// This runs after the base tests. A non-null discrepancy here fails the whole test as
			// a LannotoError, while in TestIOCore it was only attached to the S3 exception.
			var serverClockDiscrepancyInfo = TestServerClockDiscrepancy();
			if (serverClockDiscrepancyInfo != null)
			{
				throw new LannotoError(serverClockDiscrepancyInfo);
			}
		}

		private void CheckBackblazeLifecycleIsKeepAllVersions()
		{
			var client = new BackblazeNativeApi(_s3BackLocation.AccessKey, _s3BackLocation.Secret);
			var bucket = client.GetBucketInfo(_s3BackLocation.BucketName);
			if (bucket == null)
			{
				throw new LannotoError(nameof(Resources.S3InvalidBucketName), typeof(Resources));
			}

			// Comparing with "!= true" treats a missing configuration or value (null) the same as
			// a disabled lock, and both fail.
			if (bucket.FileLockConfiguration?.Value?.IsFileLockEnabled != true)
			{
				throw new LannotoError(nameof(Resources.S3ObjectLockingDisabled), typeof(Resources));
			}

			// A rule count other than zero fails, including a single rule that keeps only the last
			// version, which the non-immutable test requires.
			if (bucket.LifecycleRules.Count != 0)
			{
				throw new LannotoError(nameof(Resources.S3BucketLifecycleNotDefault), typeof(Resources));
			}
		}
	}
}
