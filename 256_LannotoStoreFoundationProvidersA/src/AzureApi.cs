/*
 * Implements the backup location API over one Azure Blob Storage container, whose name is the
 * location's BucketName; the service client is kept only for the account-level soft-delete query.
 * Uploads store an MD5 content hash and a signature of the blob name and that hash in blob
 * metadata. Every download and metadata lookup re-checks that signature with the provider picked
 * by the objectSecured flag, so an object must be read with the same flag it was written with.
 * Retention is enforced with locked immutability policies, and force deletes first try to remove
 * those policies before deleting the base blob and its versions. Service responses pass through
 * EnsureSuccessStatusCode, and not-found or policy conflicts are turned into
 * StoreFileNotFoundException, false results or ApiException keys that callers match on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Transactions;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response;
using Lannoto.Store.Foundation.Contracts.Integrity;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Providers.Common.Integrity;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Utils;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    internal partial class AzureApi : IBackupLocationApi, IRenderableAsProperties
    {
        /// <summary>
        /// Account-level client, used only by GetStorageAccountSoftDeleteStatus; every object
        /// operation goes through _blobContainerClient.
        /// </summary>
        private readonly BlobServiceClient _blobServiceClient;
        private readonly BlobContainerClient _blobContainerClient;

        /// <summary>
        /// GetSignatureProvider picks this provider when objectSecured is true and
        /// _defaultSignatureProvider otherwise, both when signing uploads and when verifying reads.
        /// </summary>
        private readonly IObjectSignatureProvider _signatureProvider;
        private readonly IObjectSignatureProvider _defaultSignatureProvider;

        private readonly SessionContext _sessionContext;

        /// <summary>
        /// Mode for every immutability policy this class creates; it is assigned only in the
        /// constructor, to Locked, so uploads with KeepUntil and ExtendRetentionPeriod both set
        /// locked policies.
        /// </summary>
        private readonly BlobImmutabilityPolicyMode _immutabilityPolicyMode;

        /// <summary>
        /// Metadata key written by TouchContainer so the container changes and its Last-Modified
        /// time is refreshed by the service.
        /// </summary>
        private const string _touchContainerMetadataKey = "sbltouch";

        public AzureApi(
            BlobServiceClient blobServiceClient,
            IObjectSignatureProvider signatureProvider,
            IObjectSignatureProvider defaultSignatureProvider,
            SessionContext sessionContext,
            ICloudBackupLocation cloudBackupLocation,
            bool suppressDeveloperMode = false
        )
        {
            _blobServiceClient = blobServiceClient;
            // The container client is derived once from the location's BucketName, and every blob
            // client in this class is built from it.
            _blobContainerClient = blobServiceClient.GetBlobContainerClient(cloudBackupLocation.BucketName);

            _signatureProvider = signatureProvider;
            _defaultSignatureProvider = defaultSignatureProvider;

            _sessionContext = sessionContext;

            _immutabilityPolicyMode = BlobImmutabilityPolicyMode.Locked;
            Tracer.Info(
                "**** DEVELOPER_MODE IS OFF *****",
                GetType().Assembly.FullName ?? "",
                this
            );
        }

        public IEnumerable<string> ListObjects(string prefix = null, bool recursive = false)
        {
            // A null delimiter lists the container flat; "/" groups deeper names into prefix
            // entries. For example, with prefix "a/" and blobs "a/b" and "a/c/d", the
            // non-recursive call yields "a/b" and a prefix entry "a/c/".
            string delimiter = recursive ? null : "/";

            var blobs = _blobContainerClient.GetBlobsByHierarchy(
                BlobTraits.None,
                BlobStates.None,
                delimiter,
                prefix,
                _sessionContext.UserAbortCancellation
            );

            // Prefix entries have IsBlob false and are dropped, so only real blob names are
            // returned; the sequence is lazy and pages are fetched while it is enumerated.
            return blobs
                .Where(blob => blob.IsBlob)
                .Select(blob => blob.Blob.Name);
        }

        public GetObjectResponse GetObject(string key, bool objectSecured)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key);

            return GetObject(blockBlobClient, objectSecured);
        }

        public ObjectMetadata GetObjectMetadata(string key, bool objectSecured, string? versionId = null)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key);
            // Without a versionId the lookup targets the current base blob.
            if (versionId != null) {
                blockBlobClient = blockBlobClient.WithVersion(versionId);
            }

            try {
                return GetObjectMetadata(blockBlobClient, objectSecured);
            }
            catch (RequestFailedException e) when (e.IndicatesObjectNotFound()) {
                // A 404 from the service becomes the store's not-found exception; other request
                // failures and signature errors propagate unchanged.
                throw new StoreFileNotFoundException(
                    $"Could not find file {blockBlobClient.Name} on the backup location", e
                );
            }
        }

        private ObjectMetadata GetObjectMetadata(BlockBlobClient blockBlobClient, bool objectSecured)
        {
            // Properties are read first, then the signature is verified against them, and only
            // then is metadata parsed, so callers never get metadata for an object that fails
            // verification.
            Response<BlobProperties> responsePropertiesInfo =
                blockBlobClient.GetProperties(cancellationToken: default);

            EnsureSuccessStatusCode(responsePropertiesInfo.GetRawResponse(), HttpStatusCode.OK);

            // A missing or mismatching signature ends here with SignatureVerificationException.
            VerifyBlobMetadata(blockBlobClient.Name, ToBlobMetadata(responsePropertiesInfo), objectSecured);

            return ParseObjectMetadata(responsePropertiesInfo);
        }

        public bool ObjectExists(string key, bool objectSecured)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key);

            return ObjectExists(blockBlobClient, objectSecured);
        }

        public bool ObjectExists(string key, string? versionId, bool objectSecured)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key).WithVersion(versionId);

            return ObjectExists(blockBlobClient, objectSecured);
        }

        /// <summary>
        /// Only not-found maps to false; any other failure, including a failed signature check,
        /// propagates, so an object that exists but cannot be verified throws instead of returning
        /// false.
        /// </summary>
        private bool ObjectExists(BlockBlobClient blockBlobClient, bool objectSecured)
        {
            try {
                GetObjectMetadata(blockBlobClient, objectSecured);
                return true;
            }
            catch (RequestFailedException e) when (e.IndicatesObjectNotFound()) {
                return false;
            }
        }

        public bool AnyObjects(string? prefix = null)
        {
            // pageSizeHint 1 asks for one item per page, and Any stops at the first element found,
            // so at most a few requests run even in a large container.
            return _blobContainerClient
                .GetBlobs(
                    BlobTraits.None,
                    BlobStates.None,
                    prefix,
                    _sessionContext.UserAbortCancellation
                ).AsPages(pageSizeHint: 1)
                .SelectMany(p => p.Values)
                .Any();
        }

        public bool AnyObjectVersions(string? prefix = null)
        {
            // BlobStates.Version includes versions in the listing, so a prefix whose versions
            // remain after their base blobs were deleted still counts as non-empty.
            return _blobContainerClient
                .GetBlobs(
                    BlobTraits.None,
                    BlobStates.Version,
                    prefix,
                    _sessionContext.UserAbortCancellation
                ).AsPages(pageSizeHint: 1)
                .SelectMany(p => p.Values)
                .Any();
        }

        public void DeleteObject(string key)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key);

            // Goes through DeleteObjectIfExists, so a blob still under a policy surfaces as
            // ApiException with key ImmutabilityPolicyError.
            DeleteObjectIfExists(blockBlobClient);
        }

        public DeleteObjectsResponse DeleteObjects(IEnumerable<ObjectInfo> objects)
        {
            // First try to delete the non versioned objects
            var (response, responses) = DeleteBatch(objects, false);
            // DeleteBatch returns the batch's own response and one (object, subresponse) pair per
            // object; the whole batch must come back 202 or an InvalidOperationException is thrown
            // before any per-object result is read.
            EnsureSuccessStatusCode(response, HttpStatusCode.Accepted);

            List<ObjectInfo>? successfulDeletes = null;
            List<ObjectInfo>? objectsWithErrors = null;
            List<ObjectInfo>? objectsLockedByPolicy = null;

            foreach (var (objectInfo, subresponse) in responses) {
                // Only objects that carry a VersionId can be marked complete and moved on to the
                // versioned pass; unversioned objects are settled in this loop.
                bool deleteCompleted = objectInfo.VersionId != null;

                // A protected unversioned object is recorded as locked; a protected versioned
                // object is not recorded here and stays a candidate, so the second pass decides
                // its outcome.
                if (subresponse.IndicatesObjectStillProtected()) {
                    if (!deleteCompleted) {
                        CollectionHelpers.AddToNullableList(
                            ref objectsLockedByPolicy,
                            new ErrorObjectInfo(objectInfo.Key, objectInfo.VersionId, subresponse)
                        );
                    }
                }
                else if (!subresponse.HasStatusCode(HttpStatusCode.Accepted, HttpStatusCode.NotFound)) {
                    // Any status other than 202 or 404 is an error; 404 counts as already gone.
                    deleteCompleted = false;
                    CollectionHelpers.AddToNullableList(
                        ref objectsWithErrors,
                        new ErrorObjectInfo(objectInfo.Key, objectInfo.VersionId, subresponse)
                    );
                }

                // successfulDeletes ends up holding only versioned objects whose first-pass result
                // was 202, 404 or still protected.
                if (deleteCompleted) {
                    CollectionHelpers.AddToNullableList(ref successfulDeletes, objectInfo);
                }
            }

            if (successfulDeletes == null) {
                // With no versioned candidates the second batch is skipped and only first-pass
                // results are reported.
                return BackupLocationApiResponseBuilder.BuildDeleteObjectsResponse(
                    objectsLockedByPolicy,
                    objectsWithErrors,
                    this
                );
            }

            // Delete the versioned objects in a batch
            var (batchResponse, batchResponses) = DeleteBatch(successfulDeletes, true);
            // The second batch's overall response replaces the first, and must also be 202.
            response = batchResponse;

            EnsureSuccessStatusCode(response, HttpStatusCode.Accepted);

            foreach (var (objectInfo, subresponse) in batchResponses) {
                // Second-pass outcomes are added to the same lists, so the final response merges
                // both passes; unversioned objects never reach this loop, so no object is counted
                // twice.
                if (subresponse.IndicatesObjectStillProtected()) {
                    CollectionHelpers.AddToNullableList(
                        ref objectsLockedByPolicy,
                        new ErrorObjectInfo(objectInfo.Key, objectInfo.VersionId, subresponse)
                    );

                    continue;
                }

                if (!subresponse.HasStatusCode(HttpStatusCode.Accepted, HttpStatusCode.NotFound)) {
                    CollectionHelpers.AddToNullableList(
                        ref objectsWithErrors,
                        new ErrorObjectInfo(objectInfo.Key, objectInfo.VersionId, subresponse)
                    );
                }
            }

            return BackupLocationApiResponseBuilder.BuildDeleteObjectsResponse(
                objectsLockedByPolicy,
                objectsWithErrors,
                this
            );
        }

        /// <summary>
        /// Deletes objects one by one instead of in a batch, so a failure on one object is recorded
        /// and the loop continues; exceptions other than these two, such as
        /// InvalidOperationException from a status check, stop the loop and propagate.
        /// </summary>
        public DeleteObjectsResponse ForceDeleteObjects(IEnumerable<ObjectInfo> objects)
        {
            List<ObjectInfo>? objectsLockedByPolicy = null;
            List<ObjectInfo>? objectsWithErrors = null;

            foreach (ObjectInfo objectInfo in objects) {
                try {
                    ForceDeleteObject(objectInfo.Key, objectInfo.VersionId);
                }
                catch (ApiException e) when (e.Key == "ImmutabilityPolicyError") {
                    CollectionHelpers.AddToNullableList(
                        ref objectsLockedByPolicy,
                        new ErrorObjectInfo(objectInfo.Key, objectInfo.VersionId, e)
                    );
                }
                catch (RequestFailedException e) {
                    CollectionHelpers.AddToNullableList(
                        ref objectsWithErrors,
                        new ErrorObjectInfo(objectInfo.Key, objectInfo.VersionId, e)
                    );
                }
            }

            return BackupLocationApiResponseBuilder.BuildDeleteObjectsResponse(
                objectsLockedByPolicy,
                objectsWithErrors,
                this
            );
        }

        private void DeleteObjectIfExists(BlockBlobClient blockBlobClient)
        {
            try {
                // Deletion honours the session's user-abort token, like the other service calls
                // made with it.
                Response<bool> response = blockBlobClient.DeleteIfExists(
                    cancellationToken: _sessionContext.UserAbortCancellation
                );

                EnsureSuccessStatusCode(response.GetRawResponse(), HttpStatusCode.Accepted);
            }
            catch (RequestFailedException e) when (e.IndicatesObjectStillProtected()) {
                // Policy protection becomes an ApiException with a fixed key that
                // ForceDeleteObjects and other callers match on.
                throw new ApiException("ImmutabilityPolicyError", e);
            }
        }

        public void DeleteObject(string key, string versionId)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key).WithVersion(versionId);

            DeleteObjectIfExists(blockBlobClient);
        }

        /// <summary>
        /// Reads the version's properties first to learn whether it is the latest version. For
        /// example, with versions v1 and v2 where v2 is current, deleting v2 deletes the base blob
        /// and then v2, while deleting v1 only deletes v1.
        /// </summary>
        public void Legacy_DeleteObject(string key, string versionId)
        {
            BlockBlobClient baseBlockBlobClient = _blobContainerClient.GetBlockBlobClient(key);
            BlockBlobClient versionedBlockBlobClient = baseBlockBlobClient.WithVersion(versionId);

            Response<BlobProperties> responsePropertiesInfo;
            try {
                responsePropertiesInfo = versionedBlockBlobClient.GetProperties(
                    cancellationToken: _sessionContext.UserAbortCancellation
                );

                EnsureSuccessStatusCode(responsePropertiesInfo.GetRawResponse(), HttpStatusCode.OK);
            }
            catch (RequestFailedException e) when (e.IndicatesObjectNotFound()) {
                // A missing version is logged and skipped without an exception, so repeated
                // deletes of the same version are harmless.
                Tracer.Warn(
                    $"Version {versionId} does not exist for file {key}. Skipping delete", this
                );

                return;
            }

            //First we delete the base blob if the target version is the latest version
            if (responsePropertiesInfo.Value.IsLatestVersion) {
                // IsLatestVersion comes from the properties read above; when it is false only the
                // versioned delete below runs.
                DeleteObjectIfExists(baseBlockBlobClient);
            }

            //Then we delete the version
            DeleteObjectIfExists(versionedBlockBlobClient);
        }

        /// <summary>
        /// The base blob or one version can be targeted; the new policy replaces the blob's current
        /// one with an expiry of keepUntil.
        /// </summary>
        public void ExtendRetentionPeriod(string key, DateTime keepUntil, bool objectSecured, string? versionId = null)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key);
            if (versionId != null) {
                blockBlobClient = blockBlobClient.WithVersion(versionId);
            }

            try {
                BlobImmutabilityPolicy immutabilityPolicy = CreateImmutabilityPolicy(keepUntil);
                Response<BlobImmutabilityPolicy> response = blockBlobClient.SetImmutabilityPolicy(
                    immutabilityPolicy,
                    cancellationToken: _sessionContext.UserAbortCancellation
                );
                EnsureSuccessStatusCode(response.GetRawResponse(), HttpStatusCode.OK);
            }
            catch (RequestFailedException e) when (e.InvalidRetentionPeriodSet()) {
                // Rejections recognised by InvalidRetentionPeriodSet become an ApiException with
                // key InvalidRetentionPeriodSetError; other request failures propagate unchanged.
                throw new ApiException("InvalidRetentionPeriodSetError", e);
            }
        }

        /// <summary>
        /// The base blob is handled before the versions; if its delete throws, for example because
        /// a locked policy remains, none of the versions are attempted.
        /// </summary>
        public void ForceDeleteObject(string key, IEnumerable<string> versionIds)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key);

            TryDeleteImmutabilityPolicy(blockBlobClient);
            DeleteObjectIfExists(blockBlobClient);

            // Force delete all versions
            foreach (string versionId in versionIds) {
                // A fresh client per version is built from the base name, since WithVersion is
                // applied to the base client each time.
                blockBlobClient = _blobContainerClient.GetBlockBlobClient(key).WithVersion(versionId);

                TryDeleteImmutabilityPolicy(blockBlobClient);
                DeleteObjectIfExists(blockBlobClient);
            }
        }

        public void ForceDeleteObject(string key, string? versionId = null)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key);

            // The base blob's policy is removed even when only one version is targeted, before the
            // version's own policy.
            TryDeleteImmutabilityPolicy(blockBlobClient);

            if (versionId != null) {
                blockBlobClient = blockBlobClient.WithVersion(versionId);
                TryDeleteImmutabilityPolicy(blockBlobClient);
            }

            if (versionId == null) {
                // A null versionId deletes the base blob only; otherwise Legacy_DeleteObject
                // removes the version and, if it is the latest, the base blob first.
                DeleteObject(key);
            }
            else {
                Legacy_DeleteObject(key, versionId);
            }
        }
        
        /// <summary>
        /// Best-effort policy removal: a missing blob, immutability not enabled, or a locked
        /// policy, which cannot be deleted, are all ignored, so the later delete call is what
        /// reports the protection.
        /// </summary>
        private void TryDeleteImmutabilityPolicy(BlockBlobClient blockBlobClient)
        {
            try {
                Response response = blockBlobClient.DeleteImmutabilityPolicy(
                    cancellationToken: _sessionContext.UserAbortCancellation
                );

                EnsureSuccessStatusCode(response, HttpStatusCode.OK);
            }
            catch (RequestFailedException e) when (
                e.IndicatesObjectNotFound()
                || e.IndicatesImmutabilityDisabled()
                || e.IndicatesDeleteOnLockedImmutabilityPolicy()
            ) {
                // Ignore on this step
            }
        }

        public GetObjectResponse GetObject(string key, string? versionId, bool objectSecured)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(key).WithVersion(versionId);

            return GetObject(blockBlobClient, objectSecured);
        }

        public IEnumerable<string> ListVersions(string key, ListVersionsOrder order)
        {
            // The container listing is treated as oldest-first; Descending reverses it in memory,
            // which reads every version before yielding the first.
            IEnumerable<string> versions = ListVersionsAsc(key);

            // The switch runs when ListVersions is called, so an unsupported order throws at once,
            // not on enumeration.
            return order switch {
                ListVersionsOrder.Default => versions,
                ListVersionsOrder.Ascending => versions,
                ListVersionsOrder.Descending => versions.Reverse(),
                _ => throw new NotSupportedException($"Order type {order} not supported")
            };
        }

        private IEnumerable<string> ListVersionsAsc(string key)
        {
            // The prefix filter also matches longer names, for example key "a" also returns
            // versions of "ab", so the Where keeps only exact matches.
            return _blobContainerClient.GetBlobs(
                    BlobTraits.None, BlobStates.Version, key, _sessionContext.UserAbortCancellation
                )
                .Where(b => b.Name == key)
                .Select(b => b.VersionId);
        }

        public IEnumerable<ObjectInfo> ListVersionedObjectInfos(string prefix, bool recursive = true)
        {
            // Lists every version under the prefix, one ObjectInfo per version, with the same
            // delimiter rule as ListObjects.
            return _blobContainerClient.GetBlobsByHierarchy(
                    BlobTraits.None,
                    BlobStates.Version,
                    recursive ? null : "/",
                    prefix,
                    _sessionContext.UserAbortCancellation
                )
                .Where(b => b.IsBlob)
                .Select(b => new ObjectInfo(b.Blob.Name, b.Blob.VersionId));
        }

        /// <summary>
        /// Matches ListVersions, which treats Default as Ascending.
        /// </summary>
        public ListVersionsOrder DefaultVersionOrder => ListVersionsOrder.Ascending;


        public PutObjectResponse PutObject(PutObjectRequest request)
        {
            BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(request.Key);

            // Building the options fills request.PayloadHash when it is missing, computes the
            // signature and adds the optional retention policy, so this must happen before the
            // upload.
            BlobUploadOptions options = CreateBlobUploadOptions(request, blockBlobClient);

            Response<BlobContentInfo> response = blockBlobClient.Upload(
                request.Src,
                options,
                _sessionContext.UserAbortCancellation
            );

            // A new blob is reported as 201 Created; 200 is also accepted.
            EnsureSuccessStatusCode(response.GetRawResponse(), HttpStatusCode.Created, HttpStatusCode.OK);

            // The content hash and version id come from the service's reply.
            return new PutObjectResponse(response.Value.ContentHash, response.Value.VersionId);
        }


        private BlobImmutabilityPolicy CreateImmutabilityPolicy(DateTime keepUntil)
        {
            // The expiry is taken as given; the mode comes from _immutabilityPolicyMode.
            return new BlobImmutabilityPolicy { ExpiresOn = keepUntil, PolicyMode = _immutabilityPolicyMode };
        }

        public BucketVersioningStatus GetBucketVersioningStatus()
        {
            // Flags from the container and the account are OR-ed; for example, immutable storage
            // with versioning plus soft delete gives VersioningEnabled | SoftDeleteEnabled.
            return GetContainerImmutabilityStatus() | GetStorageAccountSoftDeleteStatus();
        }

        private void TouchContainer()
        {
            // Setting container metadata replaces the container's metadata with this single entry;
            // its purpose here is to make the service stamp a new Last-Modified time.
            Response<BlobContainerInfo> response = _blobContainerClient.SetMetadata(
                new Dictionary<string, string> { { _touchContainerMetadataKey, string.Empty } },
                cancellationToken: _sessionContext.UserAbortCancellation
            );

            EnsureSuccessStatusCode(response.GetRawResponse(), HttpStatusCode.OK);
        }

        public TimeSpan GetClockCorrection()
        {
            // Positive when the service clock is ahead; for example, service 12:00:05 and local
            // 12:00:00 give +5 seconds.
            return GetCorrectedUtcNow() - DateTime.UtcNow;
        }

        public DateTime GetCorrectedUtcNow()
        {
            // The touch must come first, otherwise Last-Modified would be the time of some earlier
            // change and not the service's current time.
            TouchContainer();

            Response<BlobContainerProperties> response = _blobContainerClient.GetProperties(
                cancellationToken: _sessionContext.UserAbortCancellation
            );
            EnsureSuccessStatusCode(response.GetRawResponse(), HttpStatusCode.OK);

            return response.Value.LastModified.ToUniversalTime().DateTime;
        }

        /// <summary>
        /// Contributes no properties to rendering.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props) { }

        private BucketVersioningStatus GetContainerImmutabilityStatus()
        {
            Response<BlobContainerProperties> response = _blobContainerClient.GetProperties(
                cancellationToken: _sessionContext.UserAbortCancellation
            );
            EnsureSuccessStatusCode(response.GetRawResponse(), HttpStatusCode.OK);

            BucketVersioningStatus status = BucketVersioningStatus.None;

            // HasImmutabilityPolicy is nullable; null is treated as not set.
            if (response.Value.HasImmutabilityPolicy == true) {
                status |= BucketVersioningStatus.ImmutabilitySupportEnabled;
            }

            // The VersioningEnabled flag is derived from immutable storage with versioning on the
            // container.
            if (response.Value.HasImmutableStorageWithVersioning) {
                status |= BucketVersioningStatus.VersioningEnabled;
            }

            return status;
        }

        private BucketVersioningStatus GetStorageAccountSoftDeleteStatus()
        {
            Response<BlobServiceProperties> response = _blobServiceClient.GetProperties(
                cancellationToken: _sessionContext.UserAbortCancellation
            );
            EnsureSuccessStatusCode(response.GetRawResponse(), HttpStatusCode.OK);

            // A missing retention policy and one with Enabled false both give None.
            return response.Value.DeleteRetentionPolicy?.Enabled == true
                ? BucketVersioningStatus.SoftDeleteEnabled
                : BucketVersioningStatus.None;
        }

        private GetObjectResponse GetObject(BlockBlobClient blockBlobClient, bool objectSecured)
        {
            // Declared outside the try so the catch blocks can dispose a stream that was already
            // opened.
            Response<BlobDownloadStreamingResult>? resultResponse = null;
            try {
                BlobDownloadOptions options = CreateBlobDownloadOptions();
                resultResponse = blockBlobClient.DownloadStreaming(
                    options,
                    _sessionContext.UserAbortCancellation
                );

                EnsureSuccessStatusCode(resultResponse.GetRawResponse(), HttpStatusCode.OK);

                // Verification runs before the stream is handed out, so unverified content is
                // never returned to the caller.
                VerifyBlobMetadata(blockBlobClient.Name, ToBlobMetadata(resultResponse), objectSecured);

                // The caller owns the returned content stream and must dispose it.
                return new GetObjectResponse(
                    resultResponse.Value.Content,
                    ParseObjectMetadata(resultResponse.Value.Details)
                );
            }
            catch (RequestFailedException e) when (e.IndicatesObjectNotFound()) {
                resultResponse?.Value?.Dispose();
                throw new StoreFileNotFoundException(
                    $"Could not find file {blockBlobClient.Name} on the backup location",
                    e
                );
            }
            catch {
                // Any other failure, including signature verification, disposes the open stream
                // and rethrows the original exception.
                resultResponse?.Value?.Dispose();
                throw;
            }
        }

        private string SignObject(string key, byte[] md5Hash, bool objectSecured)
        {
            // The signature covers the blob name and the MD5 bytes, and is Base64-encoded because
            // metadata values are strings.
            return Convert.ToBase64String(GetSignatureProvider(objectSecured).GetSignature(key, md5Hash));
        }

        private void SetObjectMetadata(Dictionary<string, string> requestMetadata, ObjectMetadata objectMetadata)
        {
            // No object metadata adds nothing; only the plaintext checksum is stored, under
            // "plaintextchecksum".
            if (objectMetadata == null) {
                return;
            }

            if (objectMetadata.PlaintextChecksum != null) {
                requestMetadata.Add("plaintextchecksum", Convert.ToBase64String(objectMetadata.PlaintextChecksum));
            }
        }

        private ObjectMetadata ParseObjectMetadata(Response<BlobProperties> response)
        {
            var objectMetadata = new ObjectMetadata();
            if (TryParsePlaintextChecksumFromMetadata(response.Value.Metadata, out var plaintextChecksum)) {
                objectMetadata.PlaintextChecksum = plaintextChecksum;
            }

            // RetainUntilDateUtc is set only when the blob has a policy mode; otherwise it stays
            // unset.
            if (response.Value.ImmutabilityPolicy.PolicyMode.HasValue) {
                objectMetadata.RetainUntilDateUtc = response.Value.ImmutabilityPolicy.ExpiresOn?.UtcDateTime;
            }

            objectMetadata.Length = response.Value.ContentLength;

            return objectMetadata;
        }

        /// <summary>
        /// Applies the same rules to download details, so GetObject and GetObjectMetadata report
        /// metadata alike.
        /// </summary>
        private ObjectMetadata ParseObjectMetadata(BlobDownloadDetails details)
        {
            var objectMetadata = new ObjectMetadata();
            if (TryParsePlaintextChecksumFromMetadata(details.Metadata, out var plaintextChecksum)) {
                objectMetadata.PlaintextChecksum = plaintextChecksum;
            }

            if (details.ImmutabilityPolicy.PolicyMode.HasValue) {
                objectMetadata.RetainUntilDateUtc = details.ImmutabilityPolicy.ExpiresOn?.UtcDateTime;
            }

            objectMetadata.Length = details.ContentLength;

            return objectMetadata;
        }

        private bool TryParsePlaintextChecksumFromMetadata(
            IDictionary<string, string> objectMetadata,
            out byte[]? plaintextChecksum
        )
        {
            plaintextChecksum = null;

            string? value = null;

            try {
                // A missing key returns false without logging; invalid Base64 is logged and also
                // returns false, leaving plaintextChecksum null.
                if (objectMetadata.TryGetValue("plaintextchecksum", out value)) {
                    plaintextChecksum = Convert.FromBase64String(value);
                    return true;
                }
            }
            catch (Exception e) {
                Tracer.Warn($"Error while parsing plaintext checksum from object metadata. Value: {value}", e, this);
            }

            return false;
        }

        private void VerifyBlobMetadata(string key, BlobMetadata blobMetadata, bool objectSecured)
        {
            IObjectSignatureProvider signatureProvider = GetSignatureProvider(objectSecured);

            try {
                signatureProvider.VerifySignature(
                    blobMetadata.Signature,
                    key,
                    blobMetadata.MD5Hash
                );
            }
            catch (Exception e) {
                // Whatever the provider throws is wrapped, with the original kept as the inner
                // exception.
                throw new SignatureVerificationException(
                    "Signature verification failed",
                    e
                );
            }
        }

        private IDictionary<string, string> CreateBlobMetadata(
            PutObjectRequest request,
            BlockBlobClient blockBlobClient
        )
        {
            if (request.PayloadHash == null) {
                // Guard only; CreateBlobUploadOptions fills PayloadHash before calling this
                // method.
                throw new ArgumentNullException(nameof(request.PayloadHash));
            }

            // The signature uses the blob client's Name, which is the request key, so a blob
            // renamed or copied to another name fails verification.
            Dictionary<string, string> metadata = new Dictionary<string, string> {
                { "signature", SignObject(blockBlobClient.Name, request.PayloadHash, request.ObjectSecured) }
            };

            SetObjectMetadata(metadata, request.ObjectMetadata);

            return metadata;
        }

        private BlobUploadOptions CreateBlobUploadOptions(PutObjectRequest request, BlockBlobClient blockBlobClient)
        {
            if (request.PayloadHash == null) {
                // The computed MD5 is written back into the request, so the signature and the
                // Content-MD5 header use the same bytes.
                request.PayloadHash = HashAlgorithmHelpers.ComputeHash(
                    request.Src,
                    HashAlgorithmType.MD5,
                    true
                );
            }

            // The hash is stored as the blob's Content-MD5 property, which reads return as
            // ContentHash and VerifyBlobMetadata checks against the signature.
            var options = new BlobUploadOptions {
                HttpHeaders = new BlobHttpHeaders { ContentHash = request.PayloadHash },
                Metadata = CreateBlobMetadata(request, blockBlobClient)
            };

            // Without KeepUntil the blob is uploaded with no immutability policy.
            if (request.KeepUntil != null) {
                options.ImmutabilityPolicy = CreateImmutabilityPolicy(request.KeepUntil.Value);
            }

            return options;
        }

        private BlobDownloadOptions CreateBlobDownloadOptions()
        {
            return new BlobDownloadOptions();
        }

        /// <summary>
        /// Returns when the status matches any expected code; otherwise it logs and throws. For
        /// example, expecting Created and OK and getting 409 gives "Expected to receive one of:
        /// [Created,OK], but received: 409".
        /// </summary>
        private void EnsureSuccessStatusCode(Response? response, params HttpStatusCode[] expectedResponseCodes)
        {
            // A null response is not checked and counts as success.
            if (response == null) {
                return;
            }

            foreach (HttpStatusCode code in expectedResponseCodes) {
                if (response.Status == (int)code) {
                    return;
                }
            }

            string message = $"Unexpected response status code. Expected to receive one of: [" +
                             $"{string.Join<HttpStatusCode>(",", expectedResponseCodes)}], " +
                             $"but received: {response.Status}";
            Tracer.Error(message, response, this);
            throw new InvalidOperationException(message);
        }

        private IObjectSignatureProvider GetSignatureProvider(bool objectSecured)
        {
            return objectSecured ? _signatureProvider : _defaultSignatureProvider;
        }

        /// <summary>
        /// Pairs the stored signature with the blob's content hash, the two inputs
        /// VerifyBlobMetadata passes to the signature provider.
        /// </summary>
        private sealed class BlobMetadata
        {
            public readonly byte[] Signature;
            public readonly byte[] MD5Hash;

            public BlobMetadata(
                byte[] signature,
                byte[] mD5Hash
            )
            {
                Signature = signature;
                MD5Hash = mD5Hash;
            }
        }

        /// <summary>
        /// Download and properties responses carry the same data in different types, so both
        /// overloads build the same pair; Signature is null when the metadata has no signature
        /// entry.
        /// </summary>
        private static BlobMetadata ToBlobMetadata(Response<BlobDownloadStreamingResult> response)
        {
            return new BlobMetadata(
                GetSignature(response.Value.Details.Metadata),
                response.Value.Details.ContentHash
            );
        }

        private static BlobMetadata ToBlobMetadata(Response<BlobProperties> response)
        {
            return new BlobMetadata(
                GetSignature(response.Value.Metadata),
                response.Value.ContentHash
            );
        }

        private static byte[]? GetSignature(IDictionary<string, string> metadata)
        {
            if (!metadata.TryGetValue("signature", out var signature)) {
                return null;
            }

            // Invalid Base64 throws FormatException here, before verification, so it is not
            // wrapped in SignatureVerificationException.
            return Convert.FromBase64String(signature);
        }
        
        /// <summary>
        /// Size queries are not supported by this implementation and always throw.
        /// </summary>
        public long GetBucketSize() {
            throw new NotSupportedException();
        }
    }
}
