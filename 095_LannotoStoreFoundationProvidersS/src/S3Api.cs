/*
 * Stores and reads backup objects in one S3 bucket through an ExtendedAmazonS3Client, and every
 * request is scoped to the bucket named by the S3BackupLocation. Listing and version queries page
 * through continuation tokens or key/version markers, and the iterator ones only send requests as
 * the caller enumerates. Uploads compute an MD5 when none is supplied, send it as Content-MD5, and
 * store a base64 signature of key plus MD5 in the object's metadata. Reads and metadata lookups
 * check that signature against the MD5 taken from the ETag, using the secured or default provider.
 * Most responses pass through an EnsureSuccessStatusCode overload that fixes the expected HTTP
 * code, and selected AmazonS3Exception cases become Store exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response;
using Lannoto.Store.Foundation.Contracts.Integrity;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Providers.Common.Integrity;
using Lannoto.Store.Foundation.Providers.S3.Helpers;
using Lannoto.Store.Foundation.Providers.S3.Mappers;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Utils;
using AmazonS3ObjectLockRetentionMode = Amazon.S3.ObjectLockRetentionMode;
using AmazonS3ObjectLockMode = Amazon.S3.ObjectLockMode;
using AmazonS3VersionStatus = Amazon.S3.VersionStatus;
using AmazonS3ExceptionHelpers = Lannoto.Store.Foundation.Providers.S3.Helpers.AmazonS3ExceptionHelpers;
using AmazonWebServiceResponse = Amazon.Runtime.AmazonWebServiceResponse;
using GetBucketVersioningRequest = Amazon.S3.Model.GetBucketVersioningRequest;
using GetBucketVersioningResponse = Amazon.S3.Model.GetBucketVersioningResponse;
using ListObjectsV2Request = Amazon.S3.Model.ListObjectsV2Request;
using ListObjectsV2Response = Amazon.S3.Model.ListObjectsV2Response;
using GetObjectRequest = Amazon.S3.Model.GetObjectRequest;
using GetObjectMetadataRequest = Amazon.S3.Model.GetObjectMetadataRequest;
using GetObjectMetadataResponse = Amazon.S3.Model.GetObjectMetadataResponse;
using PutObjectRetentionRequest = Amazon.S3.Model.PutObjectRetentionRequest;
using ObjectLockRetention = Amazon.S3.Model.ObjectLockRetention;
using AmazonS3Exception = Amazon.S3.AmazonS3Exception;
using DeleteObjectRequest = Amazon.S3.Model.DeleteObjectRequest;
using DeleteObjectResponse = Amazon.S3.Model.DeleteObjectResponse;
using DeleteObjectsRequest = Amazon.S3.Model.DeleteObjectsRequest;
using DeleteError = Amazon.S3.Model.DeleteError;
using ListVersionsRequest = Amazon.S3.Model.ListVersionsRequest;
using ListVersionsResponse = Amazon.S3.Model.ListVersionsResponse;
using GetBucketLocationRequest = Amazon.S3.Model.GetBucketLocationRequest;
using GetBucketLocationResponse = Amazon.S3.Model.GetBucketLocationResponse;
using S3Object = Amazon.S3.Model.S3Object;
using S3ObjectVersion = Amazon.S3.Model.S3ObjectVersion;
using Tracer = Lannoto.Common.Tracing.Tracer;

namespace Lannoto.Store.Foundation.Providers.S3
{
    /// <summary>
    /// Api implementation for communicating with AWS S3 bucket(s).
    /// </summary>
    public class S3Api : IBackupLocationApi, IRenderableAsProperties
    {
        /// <summary>
        /// Client used for every S3 call; the Endpoint and clock-correction members at the end of
        /// the class return its values unchanged.
        /// </summary>
        private readonly ExtendedAmazonS3Client _s3Client;
        /// <summary>
        /// Provider that GetSignatureProvider picks when objectSecured is true, both when signing
        /// uploads and when verifying reads.
        /// </summary>
        private readonly IObjectSignatureProvider _signatureProvider;
        /// <summary>
        /// Provider picked when objectSecured is false.
        /// </summary>
        private readonly IObjectSignatureProvider _defaultSignatureProvider;
        /// <summary>
        /// Supplies the bucket name set on every request.
        /// </summary>
        private readonly S3BackupLocation _backupLocation;

        /// <summary>
        /// Page size for GetBucketSize only; the other listings leave MaxKeys to the service
        /// default, and AnyObjects and AnyObjectVersions ask for one key.
        /// </summary>
        private const int DefaultListPageSize = 1000;
        /// <summary>
        /// Static, so all instances share these; each constructor call sets both to Compliance. The
        /// lock mode is applied to uploads that carry KeepUntil, and the retention mode is applied
        /// by ExtendRetentionPeriod.
        /// </summary>
        private static AmazonS3ObjectLockMode _objectLockMode;
        private static AmazonS3ObjectLockRetentionMode _objectLockRetentionMode;

        /// <summary>
        /// Stores the dependencies and logs an info trace that carries the assembly's full name, or
        /// an empty string if that name is null.
        /// </summary>
        public S3Api(ExtendedAmazonS3Client s3Client, IObjectSignatureProvider signatureProvider, IObjectSignatureProvider defaultSignatureProvider, S3BackupLocation backupLocation)
        {
            _s3Client = s3Client;
            _signatureProvider = signatureProvider;
            _defaultSignatureProvider = defaultSignatureProvider;
            _backupLocation = backupLocation;

            _objectLockMode = AmazonS3ObjectLockMode.Compliance;
            _objectLockRetentionMode = AmazonS3ObjectLockRetentionMode.Compliance;
            Tracer.Info("DEVELOPER_MODE is off", GetType().Assembly.FullName ?? "", this);
        }

        /// <summary>
        /// Maps the versioning configuration onto BucketVersioningStatus flags, starting from no
        /// flags. Example: versioning Enabled with MFA delete on gives VersioningEnabled |
        /// MFADelete; a Suspended bucket with MFA delete off gives 0.
        /// </summary>
        public BucketVersioningStatus GetBucketVersioningStatus()
        {
            GetBucketVersioningRequest request = new GetBucketVersioningRequest
            {
                BucketName = _backupLocation.BucketName
            };
            GetBucketVersioningResponse response = _s3Client.GetBucketVersioning(request);

            EnsureSuccessStatusCode(response);

            BucketVersioningStatus status = (BucketVersioningStatus) 0;

            if (response.VersioningConfig.Status == AmazonS3VersionStatus.Enabled)
            {
                status |= BucketVersioningStatus.VersioningEnabled;
            }

            if (response.VersioningConfig.EnableMfaDelete)
            {
                status |= BucketVersioningStatus.MFADelete;
            }

            return status;
        }

        /// <summary>
        /// Eagerly fetches every page before returning and sums the Size of each listed object.
        /// With no prefix or delimiter the whole bucket is covered, but as a ListObjectsV2 sum it
        /// counts current objects only, not noncurrent versions.
        /// </summary>
        public long GetBucketSize()
        {
            long totalBucketSize = 0;
            ListObjectsV2Request request = new ListObjectsV2Request
            {
                BucketName = _backupLocation.BucketName,
                MaxKeys = DefaultListPageSize
            };

            ListObjectsV2Response response;
            do
            {
                response = _s3Client.ListObjectsV2(request);

                EnsureSuccessStatusCode(response);

                foreach (S3Object obj in response.S3Objects)
                {
                    totalBucketSize += obj.Size;
                }

                // Feeds the next page token back into the same request, and the loop ends on the
                // first page that is not truncated. Example: 2500 objects take three requests
                // returning 1000, 1000 and 500 keys.
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated);

            return totalBucketSize;
        }

        /// <summary>
        /// Iterator: no request is sent until enumeration starts, so status errors and S3
        /// exceptions surface in the caller's loop, not at this call.
        /// </summary>
        public IEnumerable<string> ListObjects(string prefix = null, bool recursive = false)
        {
            var request = new ListObjectsV2Request
            {
                BucketName = _backupLocation.BucketName
            };

            if (prefix != null)
            {
                request.Prefix = prefix;
            }

            // With the delimiter set, S3 groups deeper keys into common prefixes, which this
            // method does not yield, so only keys directly under the prefix come back. Example,
            // with '/' as separator: prefix "a/" over keys "a/x" and "a/b/y" yields only "a/x".
            if (!recursive)
            {
                request.Delimiter = $"{Constants.DirectorySeparator}";
            }

            ListObjectsV2Response response;
            
            do
            {
                response = _s3Client.ListObjectsV2(request);

                EnsureSuccessStatusCode(response);

                foreach (string key in response.S3Objects.Select(obj => obj.Key))
                {
                    yield return key;
                }
                
                request.ContinuationToken = response.NextContinuationToken;

            } while (response.IsTruncated);
        }

        /// <summary>
        /// Fetches the current version; the private GetObject does the verification and hands over
        /// the stream.
        /// </summary>
        public GetObjectResponse GetObject(string key, bool objectSecured)
        {
            var request = new GetObjectRequest
            {
                BucketName = _backupLocation.BucketName,
                Key = key
            };

            return GetObject(request, objectSecured);
        }

        /// <summary>
        /// Returns parsed metadata only after the signature check in GetS3ObjectMetadata. A
        /// not-found S3 error becomes StoreFileNotFoundException, while other S3 errors and
        /// SignatureVerificationException pass through.
        /// </summary>
        public ObjectMetadata GetObjectMetadata(string key, bool objectSecured, string versionId = null)
        {
            try
            {
                GetObjectMetadataResponse response = GetS3ObjectMetadata(key, objectSecured, versionId);
                return ParseObjectMetadata(response);
            }
            catch (AmazonS3Exception ex) when (ex.IndicatesObjectNotFound())
            {
                throw new StoreFileNotFoundException($"Could not find file {key} on the backup location", ex);
            }
        }

        /// <summary>
        /// Metadata request shared by GetObjectMetadata and ObjectExists. It requires 200 and
        /// verifies the stored signature before returning, so callers never receive metadata that
        /// failed verification.
        /// </summary>
        private GetObjectMetadataResponse GetS3ObjectMetadata(string key, bool objectSecured, string versionId = null)
        {
            var request = new GetObjectMetadataRequest
            {
                BucketName = _backupLocation.BucketName,
                Key = key
            };
            // A null versionId leaves the field unset, so S3 targets the current version.
            if (versionId != null)
            {
                request.VersionId = versionId;
            }

            GetObjectMetadataResponse response = _s3Client.GetObjectMetadata(request);

            EnsureSuccessStatusCode(response);
            VerifyResponse(key, response, objectSecured);

            return response;
        }

        /// <summary>
        /// Same as the versioned overload with a null versionId, so the current version is checked.
        /// </summary>
        public bool ObjectExists(string key, bool objectSecured)
        {
            return ObjectExists(key, null, objectSecured);
        }

        /// <summary>
        /// Existence is tested through the verified metadata call, so an object with a bad
        /// signature throws SignatureVerificationException instead of returning false. Only an
        /// AmazonS3Exception with status 404 maps to false.
        /// </summary>
        public bool ObjectExists(string key, string versionId, bool objectSecured)
        {
            try
            {
                GetS3ObjectMetadata(key, objectSecured, versionId);
                return true;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        /// <summary>
        /// One request capped at one key: true as soon as any object matches the prefix, with no
        /// paging.
        /// </summary>
        public bool AnyObjects(string prefix = null)
        {
            var request = new ListObjectsV2Request
            {
                BucketName = _backupLocation.BucketName,
                MaxKeys = 1
            };
            if (prefix != null)
            {
                request.Prefix = prefix;
            }

            ListObjectsV2Response response = _s3Client.ListObjectsV2(request);

            EnsureSuccessStatusCode(response);

            return response.S3Objects.Any();
        }

        /// <summary>
        /// Same single-request check against the version listing, so it can be true where
        /// AnyObjects is false if only noncurrent versions remain.
        /// </summary>
        public bool AnyObjectVersions(string prefix = null)
        {
            var request = new ListVersionsRequest
            {
                BucketName = _backupLocation.BucketName,
                MaxKeys = 1
            };
            if (prefix != null)
            {
                request.Prefix = prefix;
            }

            ListVersionsResponse response = _s3Client.ListVersions(request);

            EnsureSuccessStatusCode(response);

            return response.Versions.Any();
        }

        /// <summary>
        /// Builds the S3 request with autoCloseStream false, so the caller's Src stream stays open
        /// after the upload. The returned hash is the Content-MD5 that was sent, decoded back from
        /// base64, which equals PayloadHash after PreparePutObjectRequest.
        /// </summary>
        public PutObjectResponse PutObject(PutObjectRequest putObjectRequest)
        {
            Amazon.S3.Model.PutObjectRequest request = PreparePutObjectRequest(putObjectRequest, false);

            Amazon.S3.Model.PutObjectResponse response = _s3Client.PutObject(request);

            EnsureSuccessStatusCode(response);

            return new PutObjectResponse(Convert.FromBase64String(request.MD5Digest), response.VersionId);
        }

        /// <summary>
        /// Deletes without the not-found and still-protected handling of the private DeleteObject,
        /// so those S3 errors reach the caller unchanged. Success requires 204 NoContent.
        /// </summary>
        public void DeleteObject(string key)
        {
            var request = new DeleteObjectRequest
            {
                BucketName = _backupLocation.BucketName,
                Key = key
            };

            DeleteObjectResponse response = _s3Client.DeleteObject(request);

            EnsureSuccessStatusCode(response);
        }

        /// <summary>
        /// Version-specific delete routed through the private DeleteObject, so a missing version
        /// only logs a warning.
        /// </summary>
        public void DeleteObject(string key, string versionId)
        {
            var request = new DeleteObjectRequest
            {
                BucketName = _backupLocation.BucketName,
                Key = key,
                VersionId = versionId
            };

            DeleteObject(request);
        }

        /// <summary>
        /// Delegates to DeleteObject(key, versionId) and behaves identically.
        /// </summary>
        [Obsolete("For compatibility with older persisted snippets, call with DeleteObject(object, string) instead.")]
        public void Legacy_DeleteObject(string key, string versionId)
        {
            DeleteObject(key, versionId);
        }

        /// <summary>
        /// Shared by versioned and forced deletes. A missing object only logs a warning and
        /// returns, and a retention-protected object becomes ApiException with
        /// ImmutabilityPolicyError. Any other failure, including a status other than 204,
        /// propagates.
        /// </summary>
        private void DeleteObject(DeleteObjectRequest request)
        {
            try
            {
                DeleteObjectResponse response = _s3Client.DeleteObject(request);

                EnsureSuccessStatusCode(response);
            }
            catch (AmazonS3Exception ex) when (ex.IndicatesObjectNotFound())
            {
                Tracer.Warn($"Skipping delete, object not found. Key: {request.Key}, VersionId: {request.VersionId ?? "null"}", this);
            }
            catch (AmazonS3Exception ex) when (ex.IndicatesObjectStillProtected())
            {
                throw new ApiException("ImmutabilityPolicyError", ex);
            }
        }

        /// <summary>
        /// Batch delete; ApiRequestMapper maps each ObjectInfo to an S3 key/version pair.
        /// </summary>
        public DeleteObjectsResponse DeleteObjects(IEnumerable<ObjectInfo> objects)
        {
            var request = new DeleteObjectsRequest
            {
                BucketName = _backupLocation.BucketName,
                Objects = objects.Select(ApiRequestMapper.ToS3KeyVersion).ToList()
            };

            return DeleteObjects(request);
        }

        /// <summary>
        /// Per-object failures do not throw: when the SDK raises DeleteObjectsException, its
        /// attached response is used so the errors can still be sorted. A status other than 200
        /// without that exception throws InvalidOperationException.
        /// </summary>
        private DeleteObjectsResponse DeleteObjects(DeleteObjectsRequest request)
        {
            Amazon.S3.Model.DeleteObjectsResponse response;
            try
            {
                response = _s3Client.DeleteObjects(request);

                EnsureSuccessStatusCode(response, HttpStatusCode.OK);
            }
            catch (Amazon.S3.DeleteObjectsException e)
            {
                //N.B. this exception is thrown by the AWS SDK but not by us, so we cannot throw a Store-specific exception instead
                response = e.Response;
            }
            return BuildDeleteObjectsResponse(response);
        }

        /// <summary>
        /// Splits the batch's DeleteErrors by code: AccessDenied goes to one list and every other
        /// code to the other. Each list starts null and stays null if no error of its kind occurs.
        /// Example: errors AccessDenied, InternalError, AccessDenied give two access-denied entries
        /// and one deleting-error entry.
        /// </summary>
        private DeleteObjectsResponse BuildDeleteObjectsResponse(Amazon.S3.Model.DeleteObjectsResponse response)
        {
            List<ObjectInfo> accessDeniedErrorObjects = null;
            List<ObjectInfo> deletingErrorObjects = null;

            foreach (DeleteError error in response.DeleteErrors)
            {
                var errorObject = new ErrorObjectInfo(error.Key, error.VersionId, error);

                if (error.Code == "AccessDenied")
                {
                    CollectionHelpers.AddToNullableList(ref accessDeniedErrorObjects, errorObject);
                }
                else
                {
                    // Unsuccessful delete
                    CollectionHelpers.AddToNullableList(ref deletingErrorObjects, errorObject);
                }
            }

            return BackupLocationApiResponseBuilder.BuildDeleteObjectsResponse(accessDeniedErrorObjects, deletingErrorObjects, this);
        }

        /// <summary>
        /// Same batch path as DeleteObjects, but with BypassGovernanceRetention set, which lets S3
        /// remove governance-mode locks for callers allowed to bypass them; compliance-mode locks
        /// are not bypassed.
        /// </summary>
        public DeleteObjectsResponse ForceDeleteObjects(IEnumerable<ObjectInfo> objects)
        {
            var request = new DeleteObjectsRequest
            {
                BucketName = _backupLocation.BucketName,
                Objects = objects.Select(ApiRequestMapper.ToS3KeyVersion).ToList(),
                BypassGovernanceRetention = true
            };

            return DeleteObjects(request);
        }

        /// <summary>
        /// Extends the retention period of the supplied object for compliance mode retention
        /// </summary>
        public void ExtendRetentionPeriod(string key, DateTime keepUntil, bool objectSecured, string versionId = null)
        {
            // Puts the new date using the retention mode held in the static field. When S3 rejects
            // the period, the catch block decides whether to translate the error or rethrow it.
            try
            {
                var request = new PutObjectRetentionRequest
                {
                    BucketName = _backupLocation.BucketName,
                    Key = key,
                    VersionId = versionId,
                    Retention = new ObjectLockRetention
                    {
                        Mode = _objectLockRetentionMode,
                        RetainUntilDate = keepUntil
                    }
                };
                Amazon.S3.Model.PutObjectRetentionResponse response = _s3Client.PutObjectRetention(request);

                EnsureSuccessStatusCode(response);
            }
            catch (AmazonS3Exception ex) when (ex.InvalidRetentionPeriodSet())
            {
                // The requested date goes into the exception data, so it travels with whichever
                // exception is finally thrown.
                ex.Data["RetainUntilDate extended"] = keepUntil;

                // The current lock date is read through the signature-checked metadata call. If
                // that read fails for any reason, a warning is logged and the original exception
                // is rethrown below.
                DateTime? currentlySetRetentionDate = null;
                try
                {
                    currentlySetRetentionDate = GetObjectMetadata(key, objectSecured, versionId)?.RetainUntilDateUtc;
                }
                catch (Exception getMetadataException)
                {
                    Tracer.Warn("Failed to get object metadata, re-throwing outer exception", getMetadataException, this);
                }

                if (currentlySetRetentionDate != null)
                {
                    ex.Data["RetainUntilDate current"] = currentlySetRetentionDate.Value;

                    // Only a request that does not move the date later becomes ApiException
                    // InvalidRetentionPeriodSetError. Example: locked until day 10, a keepUntil of
                    // day 8 or day 10 gives ApiException, while day 12, or no known current date,
                    // rethrows the original S3 exception with its stack.
                    if (keepUntil <= currentlySetRetentionDate.Value)
                    {
                        throw new ApiException("InvalidRetentionPeriodSetError", ex);
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Single-object delete with BypassGovernanceRetention. A null versionId targets the
        /// current version, and the private DeleteObject tolerates not-found.
        /// </summary>
        public void ForceDeleteObject(string key, string versionId = null)
        {
            var request = new DeleteObjectRequest
            {
                BucketName = _backupLocation.BucketName,
                Key = key,
                BypassGovernanceRetention = true
            };
            if (versionId != null)
            {
                request.VersionId = versionId;
            }

            DeleteObject(request);
        }

        /// <summary>
        /// Fetches a specific version; VersionId is assigned as given, null included.
        /// </summary>
        public GetObjectResponse GetObject(string key, string versionId, bool objectSecured)
        {
            var request = new GetObjectRequest
            {
                BucketName = _backupLocation.BucketName,
                Key = key,
                VersionId = versionId
            };

            return GetObject(request, objectSecured);
        }

        /// <summary>
        /// No status check is applied here. An AmazonS3Exception is logged with the bucket name and
        /// rethrown with its original stack.
        /// </summary>
        public GetBucketLocationResponse GetBucketLocation()
        {
            try
            {
                var request = new GetBucketLocationRequest
                {
                    BucketName = _backupLocation.BucketName
                };

                return GetBucketLocation(request);
            }
            catch (AmazonS3Exception)
            {
                Tracer.Warn("Failed to get location for bucket: " + _backupLocation.BucketName, this);
                throw;
            }
        }

        /// <summary>
        /// Versions come newest first from ListVersionsDesc; Default is treated as Descending, and
        /// Ascending reverses the sequence, buffering every version before yielding the first. This
        /// method is not an iterator, so an unsupported order throws at call time, while requests
        /// still wait until the result is enumerated.
        /// </summary>
        public IEnumerable<string> ListVersions(string key, ListVersionsOrder order)
        {
            IEnumerable<string> versions = ListVersionsDesc(key);

            switch (order)
            {
                case ListVersionsOrder.Descending:
                case ListVersionsOrder.Default:
                    return versions;
                case ListVersionsOrder.Ascending:
                    return versions.Reverse();
                default:
                    throw new NotSupportedException($"Order type {order} not supported");
            }
        }

        /// <summary>
        /// Lists recursively with the key as prefix and keeps only exact key matches, because a
        /// prefix also matches longer keys. Example: key "log" also lists "log1" and "log/a", which
        /// are dropped. S3 lists the versions of one key newest first, which is why this result
        /// counts as descending.
        /// </summary>
        private IEnumerable<string> ListVersionsDesc(string key)
        {
            return ListVersions(key, true)
                .Where(v => v.Key == key)
                .Select(v => v.VersionId);
        }

        /// <summary>
        /// Pairs each listed version's key and version id; recursive by default, so every key under
        /// the prefix is included.
        /// </summary>
        public IEnumerable<ObjectInfo> ListVersionedObjectInfos(string prefix, bool recursive = true)
        {
            return ListVersions(prefix, recursive)
                .Select(objectVersion => new ObjectInfo(objectVersion.Key, objectVersion.VersionId));
        }

        /// <summary>
        /// Resolves to descending order in ListVersions.
        /// </summary>
        public ListVersionsOrder DefaultVersionOrder => ListVersionsOrder.Default;
        
        /// <summary>
        /// Iterator over every object version; it pages lazily as the caller enumerates, and status
        /// errors surface during enumeration.
        /// </summary>
        private IEnumerable<S3ObjectVersion> ListVersions(string prefix = null, bool recursive = true)
        {
            var request = new ListVersionsRequest
            {
                BucketName = _backupLocation.BucketName
            };

            if (prefix != null)
            {
                request.Prefix = prefix;
            }

            if (!recursive)
            {
                request.Delimiter = $"{Constants.DirectorySeparator}";
            }

            ListVersionsResponse response;
            do
            {
                response = _s3Client.ListVersions(request);

                EnsureSuccessStatusCode(response);

                foreach (S3ObjectVersion obj in response.Versions)
                {
                    yield return obj;
                }
                // Version listings page by a pair of markers, key and version id, because the
                // versions of one key can span pages. Both must be carried forward, or the next
                // page starts at the wrong place.
                if(response.IsTruncated)
                {
                    request.KeyMarker = response.NextKeyMarker;
                    request.VersionIdMarker = response.NextVersionIdMarker;
                }
            } while (response.IsTruncated);
        }

        /// <summary>
        /// Mutates the caller's request by filling PayloadHash with an MD5 of Src when it is null.
        /// The same hash then feeds Content-MD5, the signature and the value PutObject returns. The
        /// SDK is told to reset the stream position before sending.
        /// </summary>
        private Amazon.S3.Model.PutObjectRequest PreparePutObjectRequest(Contracts.BackupLocationManagement.Api.Request.PutObjectRequest putObjectRequest, bool autoCloseStream = true)
        {
            if (putObjectRequest.PayloadHash == null)
            {
                putObjectRequest.PayloadHash = HashAlgorithmHelpers.ComputeHash(putObjectRequest.Src, HashAlgorithmType.MD5, true);
            }

            var request = new Amazon.S3.Model.PutObjectRequest
            {
                BucketName = _backupLocation.BucketName,
                Key = putObjectRequest.Key,
                InputStream = putObjectRequest.Src,
                MD5Digest = Convert.ToBase64String(putObjectRequest.PayloadHash),
                AutoCloseStream = autoCloseStream,
                AutoResetStreamPosition = true,
                // The payload goes as one signed body with its Content-MD5: S3-compatible stores
                // that do not decode aws-chunked bodies (s3rver) would keep the chunk framing as
                // the object's data.
                UseChunkEncoding = false,
            };
            
            // A retention date turns on object lock in the static lock mode with that date;
            // without one, no lock settings are sent.
            if (putObjectRequest.KeepUntil != null)
            {
                request.ObjectLockMode = _objectLockMode;
                request.ObjectLockRetainUntilDate = putObjectRequest.KeepUntil.Value;
            }

            // Both steps add user metadata entries, plaintextchecksum and then signature, which
            // the read path looks up by those names.
            SetObjectMetadata(request, putObjectRequest.ObjectMetadata);
            SignObject(request, putObjectRequest.PayloadHash, putObjectRequest.ObjectSecured);
            return request;
        }

        /// <summary>
        /// Verification runs on response headers before any body is read: the stored signature is
        /// checked against the MD5 from the ETag, not against the streamed bytes.
        /// </summary>
        private GetObjectResponse GetObject(GetObjectRequest request, bool objectSecured)
        {
            try
            {
                using (var response = _s3Client.GetObject(request))
                {
                    EnsureSuccessStatusCode(response);
                    VerifyResponse(response, objectSecured);

                    //we take ownership of the response's underlying stream; detaching it keeps it from being disposed with the response
                    Stream responseStream = response.ResponseStream;
                    response.ResponseStream = null;
                    ObjectMetadata objectMetadata = ParseObjectMetadata(response);

                    // The caller owns the stream inside the returned GetObjectResponse and must
                    // dispose it.
                    return new GetObjectResponse(responseStream, objectMetadata);
                }
            }
            catch (AmazonS3Exception ex) when (ex.IndicatesObjectNotFound())
            {
                throw new StoreFileNotFoundException($"Could not find file {request.Key} on the backup location", ex);
            }
        }

        private GetBucketLocationResponse GetBucketLocation(GetBucketLocationRequest request)
        {
            return _s3Client.GetBucketLocation(request);
        }

        /// <summary>
        /// Reads the signature from metadata, picks the provider by objectSecured and verifies
        /// against the key and the ETag MD5. A missing signature reaches the provider as null, and
        /// any exception the provider throws becomes SignatureVerificationException. A malformed
        /// base64 signature throws earlier, outside the try, as FormatException.
        /// </summary>
        private void VerifyResponse(Amazon.S3.Model.GetObjectResponse response, bool objectSecured)
        {
            byte[] signature = GetObjectSignature(response.Metadata);

            IObjectSignatureProvider signatureProvider = GetSignatureProvider(objectSecured);

            try
            {
                signatureProvider.VerifySignature(signature, response.Key, GetMD5HashFromETag(response.ETag));
            }
            catch (Exception ex)
            {
                throw new SignatureVerificationException("Signature verification failed", ex);
            }
        }

        /// <summary>
        /// Same check for metadata responses, which carry no key of their own, so the requested key
        /// is passed in.
        /// </summary>
        private void VerifyResponse(string key, GetObjectMetadataResponse response, bool objectSecured)
        {
            byte[] signature = GetObjectSignature(response.Metadata);

            IObjectSignatureProvider signatureProvider = GetSignatureProvider(objectSecured);

            try
            {
                signatureProvider.VerifySignature(signature, key, GetMD5HashFromETag(response.ETag));
            }
            catch (Exception ex)
            {
                throw new SignatureVerificationException("Signature verification failed", ex);
            }
        }

        /// <summary>
        /// Example: the ETag "\"0a1b\"" loses its quotes to become "0a1b" and then the bytes 0x0A,
        /// 0x1B.
        /// </summary>
        private static byte[] GetMD5HashFromETag(string eTag)
        {
            //ETag is in the form: "<MD5 encoded in hex>"
            //we need to strip quotes and then convert MD5 in hex to string (using ByteArray.FromHexString)
            return ByteArray.FromHexString(eTag.Replace("\"", ""));
        }

        /// <summary>
        /// Ensures the status code of the supplied response is one of the supplied expected status codes and otherwise throws an exception.
        /// </summary>
        /// <param name="response">The repsonse to evaluate and ensure an outside system did fully comply with expectations.</param>
        /// <param name="expectedResponseCodes">The valid response codes indicating success of the request.</param>
        private void EnsureSuccessStatusCode(AmazonWebServiceResponse response, params HttpStatusCode[] expectedResponseCodes)
        {
            // With no expected codes, Any is false and the method always throws; every overload
            // below passes exactly one code. Example: a single delete answered with 200 instead of
            // 204 fails here.
            var receivedExpectedResponseCode = expectedResponseCodes.Any(item => response.HttpStatusCode == item);
            if (receivedExpectedResponseCode)
            {
                return;
            }

            var errorMessage = "Unexpected response status code. Expected to receive one of: [" +
                               string.Join(",", expectedResponseCodes) + "], " +
                               $"but received: {response.HttpStatusCode}";
            // The response is logged together with the message before the exception is thrown.
            Tracer.Error(errorMessage, response, this);
            throw new InvalidOperationException(errorMessage);
        }

        private void EnsureSuccessStatusCode(GetBucketVersioningResponse response)
        {
            EnsureSuccessStatusCode(response, HttpStatusCode.OK);
        }

        /// <summary>
        /// Single-object deletes succeed only with 204 NoContent; every other overload expects 200
        /// OK.
        /// </summary>
        private void EnsureSuccessStatusCode(DeleteObjectResponse response)
        {
            EnsureSuccessStatusCode(response, HttpStatusCode.NoContent);
        }

        private void EnsureSuccessStatusCode(Amazon.S3.Model.GetObjectResponse response)
        {
            EnsureSuccessStatusCode(response, HttpStatusCode.OK);
        }

        private void EnsureSuccessStatusCode(GetObjectMetadataResponse response)
        {
            EnsureSuccessStatusCode(response, HttpStatusCode.OK);
        }

        private void EnsureSuccessStatusCode(ListObjectsV2Response response)
        {
            EnsureSuccessStatusCode(response, HttpStatusCode.OK);
        }

        private void EnsureSuccessStatusCode(Amazon.S3.Model.PutObjectResponse response)
        {
            EnsureSuccessStatusCode(response, HttpStatusCode.OK);
        }

        private void EnsureSuccessStatusCode(ListVersionsResponse response)
        {
            EnsureSuccessStatusCode(response, HttpStatusCode.OK);
        }

        private void EnsureSuccessStatusCode(Amazon.S3.Model.PutObjectRetentionResponse response)
        {
            EnsureSuccessStatusCode(response, HttpStatusCode.OK);
        }

        /// <summary>
        /// Signs the key together with the raw MD5 bytes, not their base64 form, and stores the
        /// result base64-encoded as the signature entry that GetObjectSignature reads back.
        /// </summary>
        private void SignObject(Amazon.S3.Model.PutObjectRequest request, byte[] md5Hash, bool objectSecured)
        {
            var signatureProvider = GetSignatureProvider(objectSecured);
            byte[] signature = signatureProvider.GetSignature(request.Key, md5Hash);
            request.Metadata.Add("signature", Convert.ToBase64String(signature));
        }

        /// <summary>
        /// Null metadata or a null checksum adds nothing to the request.
        /// </summary>
        private void SetObjectMetadata(Amazon.S3.Model.PutObjectRequest request, ObjectMetadata objectMetadata)
        {
            if (objectMetadata == null)
            {
                return;
            }
            if (objectMetadata.PlaintextChecksum != null)
            {
                request.Metadata.Add("plaintextchecksum", Convert.ToBase64String(objectMetadata.PlaintextChecksum));
            }
        }

        /// <summary>
        /// Copies the checksum, the retention date in UTC and the content length. The retention
        /// date is read only when a lock mode is present, so unlocked objects keep
        /// RetainUntilDateUtc unset.
        /// </summary>
        private ObjectMetadata ParseObjectMetadata(GetObjectMetadataResponse response)
        {
            var objectMetadata = new ObjectMetadata();

            if (TryParsePlaintextChecksumFromMetadata(response.Metadata, out byte[] plaintextChecksum))
            {
                objectMetadata.PlaintextChecksum = plaintextChecksum;
            }

            if (response.ObjectLockMode != null)
            {
                objectMetadata.RetainUntilDateUtc = response.ObjectLockRetainUntilDate.ToUniversalTime();
            }

            objectMetadata.Length = response.ContentLength;
            return objectMetadata;
        }

        /// <summary>
        /// Same mapping for a full GetObject response.
        /// </summary>
        private ObjectMetadata ParseObjectMetadata(Amazon.S3.Model.GetObjectResponse response)
        {
            var objectMetadata = new ObjectMetadata();

            if (TryParsePlaintextChecksumFromMetadata(response.Metadata, out byte[] plaintextChecksum))
            {
                objectMetadata.PlaintextChecksum = plaintextChecksum;
            }

            if (response.ObjectLockMode != null)
            {
                objectMetadata.RetainUntilDateUtc = response.ObjectLockRetainUntilDate.ToUniversalTime();
            }

            objectMetadata.Length = response.ContentLength;
            return objectMetadata;
        }

        /// <summary>
        /// A missing entry returns false. A value that is not valid base64 is logged and also
        /// returns false, so the read continues without a checksum instead of failing.
        /// </summary>
        private bool TryParsePlaintextChecksumFromMetadata(Amazon.S3.Model.MetadataCollection objectMetadata, out byte[] plaintextChecksum)
        {
            plaintextChecksum = null;
            var value = default(string);

            try
            {
                value = objectMetadata["plaintextchecksum"];
                
                if (value != null)
                {
                    plaintextChecksum = Convert.FromBase64String(value);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Error while parsing plaintext checksum from object metadata. Value: {value}", ex, this);
            }

            return false;
        }

        /// <summary>
        /// Returns null when no signature entry exists; invalid base64 throws FormatException to
        /// the caller.
        /// </summary>
        private static byte[] GetObjectSignature(Amazon.S3.Model.MetadataCollection metadata)
        {
            var metadataSignatureBase64 = metadata["signature"];

            if (metadataSignatureBase64 is null)
            {
                // this may be null for objects that do not have signatures
                return null;
            }

            return Convert.FromBase64String(metadataSignatureBase64);
        }

        /// <summary>
        /// Upload and read must pass the same objectSecured flag, or verification runs with a
        /// different provider from the one that signed.
        /// </summary>
        private IObjectSignatureProvider GetSignatureProvider(bool objectSecured)
        {
            if (!objectSecured)
            {
                return _defaultSignatureProvider;
            }

            return _signatureProvider;
        }

        /// <summary>
        /// Endpoint and both clock values come straight from the client.
        /// </summary>
        public Uri Endpoint => _s3Client.Endpoint;

        public DateTime GetCorrectedUtcNow() => _s3Client.GetCorrectedUtcNow();
        public TimeSpan GetClockCorrection() => _s3Client.GetClockCorrection();

        /// <summary>
        /// Renders only the endpoint, under the key "Endpoint".
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(Endpoint)] = Endpoint;
        }
    }
}
