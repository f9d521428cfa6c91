/*
 * Manages immutable cloud storage, where every upload carries a retain-until date and objects keep
 * earlier versions. Uploads set KeepUntil from the object lifetime provider, and the constructor
 * requires the provider to have one. Downloads, metadata reads and consolidation first try the
 * current object. If that fails with a signature verification or file-not-found error, they fall
 * back to earlier versions, newest first, as listed by the subclass's
 * ListRemainingObjectVersionsToProcessDesc. Deletion removes each listed version, and any version
 * that cannot be removed makes the delete return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Store.Foundation.Providers.Common.Integrity;
using Lannoto.Store.Foundation.Providers.Common.Mappers;
using Lannoto.Store.Utils;
using static Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.BackupLocationApiExtensions;
using System.Diagnostics.CodeAnalysis;

namespace Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement
{
    public abstract class ImmutableCloudBackupLocationManager : BaseBackupLocationManager
    {
        private readonly IObjectLifetimeProvider _objectLifetimeProvider;

        protected ImmutableCloudBackupLocationManager(IBackupLocationApi backupLocationApi, IObjectLifetimeProvider objectLifetimeProvider, IAbortableSessionContext sessionContext, IRetentionCleanupOptions retentionCleanupOptions, LocationOperationDescriptor sessionDescriptor)
            : base(backupLocationApi, sessionContext, retentionCleanupOptions, sessionDescriptor)
        {
            _objectLifetimeProvider = objectLifetimeProvider;

            // Uploads and consolidation read KeepUntil.Value, so a provider without a lifetime is
            // rejected at construction.
            if (_objectLifetimeProvider.KeepUntil == null)
                throw new NotSupportedException($"{nameof(IObjectLifetimeProvider.KeepUntil)} must be populated for Immutable locations");
        }

        /// <summary>
        /// Starts from MarkFileAsDeleted, which returns true unless a subclass overrides it, then
        /// tries every version in ascending order. A failed version sets the result to false, but
        /// the loop continues with the remaining versions.
        /// </summary>
        public override bool DeleteFile(string path)
        {
            var fileIsDeleted = MarkFileAsDeleted(path);

            foreach (var version in _backupLocationApi.ListVersions(path, ListVersionsOrder.Ascending))
            {
                try
                {
                    Tracer.Debug($"Deleting file {path}, version {version}", this);
                    _backupLocationApi.DeleteObject(path, version);
                }
                catch (ApiException ex) when (ex.Key == "ImmutabilityPolicyError")
                {
                    Tracer.Warn($"Could not delete version {version} of file {path} from backup location. It is still protected by its immutability policy", ex, this);
                    fileIsDeleted = false;
                }
                catch (Exception ex)
                {
                    Tracer.Warn($"Error while deleting version {version} of file {path} from backup location", ex, this);
                    fileIsDeleted = false;
                }
            }

            return fileIsDeleted;
        }

        protected virtual bool MarkFileAsDeleted(string path)
        {
            return true;
        }


        /// <summary>
        /// Same as the base unprotected put, except that the request also carries KeepUntil from
        /// the lifetime provider.
        /// </summary>
        protected override byte[] UploadObject(Stream src, string path, bool fileSecured, byte[] checksum = null, BackupLocationFileInfo fileInfo = null)
        {
            var putRequest = new PutObjectRequest(path, src, fileSecured, checksum)
            {
                KeepUntil = _objectLifetimeProvider.KeepUntil.Value,
                ObjectMetadata = fileInfo != null ? BackupLocationFileInfoMapper.ToObjectMetadata(fileInfo) : null
            };

            var response = _backupLocationApi.PutObject(putRequest);
            return response.Hash;
        }

        /// <summary>
        /// Only signature or not-found failures trigger the fallback to older versions; any other
        /// exception propagates to DownloadFile.
        /// </summary>
        protected override GetObjectResponse DownloadObject(string path, bool fileSecured)
        {
            try
            {
                return _backupLocationApi.GetObject(path, fileSecured);
            }
            catch (Exception ex) when (IndicatesTampering(ex))
            {
                Tracer.Warn($"Error while downloading file {path}", ex, this);
                return ProcessRemainingFileVersions(path, (p, versionId) => _backupLocationApi.GetObject(p, versionId, fileSecured));
            }
        }

        /// <summary>
        /// Returns true for the first candidate that exists, checking the current object and then
        /// each remaining version newest first. A signature failure marks that candidate as
        /// unusable and moves on; other exceptions propagate.
        /// </summary>
        public override bool FileExists(string path, bool fileSecured)
        {
            try
            {
                if (_backupLocationApi.ObjectExists(path, fileSecured))
                    return true;
            }
            catch (SignatureVerificationException e)
            {
                Tracer.Warn($"Signature verification failed for file {path}", e, this);
            }

            //Immutable locations need to check versions as well
            foreach (var version in ListRemainingObjectVersionsToProcessDesc(path))
            {
                try
                {
                    if (_backupLocationApi.ObjectExists(path, version, fileSecured))
                        return true;
                }
                catch (SignatureVerificationException e)
                {
                    Tracer.Warn($"Signature verification failed for file {path} version {version}", e, this);
                }
            }

            Tracer.Warn($"File {path} does not exist, or has no usable versions", this);
            return false;
        }

        /// <summary>
        /// Returns the result of the first version whose call does not fail with a tampering-type
        /// error. If every listed version fails, or none is listed, StoreFileNotFoundException is
        /// thrown.
        /// </summary>
        private TOut ProcessRemainingFileVersions<TOut>(string path, Func<string, string, TOut> processFunc)
        {
            //Stream since we'll just need first version that isn't corrupted
            foreach (var version in ListRemainingObjectVersionsToProcessDesc(path))
            {
                try
                {
                    return processFunc(path, version);
                }
                catch (Exception ex) when (IndicatesTampering(ex))
                {
                    Tracer.Warn($"Signature verification failed for file {path} version {version}", ex, this);
                }
            }

            throw new StoreFileNotFoundException($"File {path} has been tampered with and/or has no usable versions");
        }

        /// <summary>
        /// Not-found counts here as well, so a missing current object also sends callers on to
        /// older versions.
        /// </summary>
        private bool IndicatesTampering(Exception ex) => ex is SignatureVerificationException || ex is StoreFileNotFoundException;

        protected abstract IEnumerable<string> ListRemainingObjectVersionsToProcessDesc(string key);

        /// <summary>
        /// Walks the current object and then the remaining versions newest first, and extends
        /// retention on the first one that can be read. Returns false only when every candidate
        /// fails with a tampering-type error.
        /// </summary>
        public override bool TryConsolidateFile(string path, bool fileSecured)
        {
            IEnumerable<string> ListVersionsToProcess()
            {
                // A null version stands for the current object in the metadata and retention calls
                // below.
                yield return null;
                foreach (var remainingVersion in ListRemainingObjectVersionsToProcessDesc(path))
                    yield return remainingVersion;
            }

            var newRetainUntil = _objectLifetimeProvider.KeepUntil.Value;
            foreach (var version in ListVersionsToProcess())
            {
                try
                {
                    var objectMetadata = _backupLocationApi.GetObjectMetadata(path, fileSecured, version);
                    // The new date must be strictly later than the stored one. For example, if the
                    // stored retain-until equals or exceeds newRetainUntil,
                    // InvalidRetentionPeriodSetError is raised instead of the retention being
                    // extended.
                    if (objectMetadata.RetainUntilDateUtc != null && newRetainUntil <= objectMetadata.RetainUntilDateUtc.Value)
                    {
                        Tracer.Trace("Cannot reduce retention period",
                            new Dictionary<string, object>
                            {
                                { "RetainUntilDate extended", newRetainUntil },
                                { "RetainUntilDate current", objectMetadata.RetainUntilDateUtc }
                            }, this);
                        throw new ApiException("InvalidRetentionPeriodSetError");
                    }

                    _backupLocationApi.ExtendRetentionPeriod(path, newRetainUntil, fileSecured, version);
                    return true;
                }
                catch (Exception ex) when (IndicatesTampering(ex))
                {
                    Tracer.Warn($"Failed consolidating file '{path}' version {version}", ex, this);
                }
            }

            Tracer.Warn($"File {path} does not exist, or has no usable versions", this);
            return false;
        }

        /// <summary>
        /// When compressed is false, no request is made and the mapper receives null. Otherwise the
        /// current metadata is read, with the same version fallback used for downloads.
        /// </summary>
        public override BackupLocationFileInfo GetFileInfo(string path, bool fileSecured, bool compressed = true)
        {
            ObjectMetadata response = null;
            if (compressed)
            {
                try
                {
                    response = _backupLocationApi.GetObjectMetadata(path, fileSecured);
                }
                catch (Exception ex) when (IndicatesTampering(ex))
                {
                    Tracer.Warn($"Error while downloading file {path}", ex, this);
                    response = ProcessRemainingFileVersions(path, (p, versionId) => _backupLocationApi.GetObjectMetadata(p, fileSecured, versionId));
                }
            }

            return BackupLocationFileInfoMapper.ToBackupLocationFileInfo(response);
        }

        /// <summary>
        /// Takes keys from the versioned listing, one per returned group.
        /// </summary>
        public override IEnumerable<string> ListFiles(string prefix = null, bool recursive = false)
        {
            return _backupLocationApi.ListObjectVersionsDesc(prefix, recursive).Select(v => v.Key);
        }

        public override IEnumerable<IObjectInfoGroup> ListObjectInfoGroups(string prefix = null, bool recursive = false)
        {
            return _backupLocationApi.ListObjectVersionsDesc(prefix, recursive);
        }

        /// <summary>
        /// Checks object versions rather than current objects, matching the versioned listings
        /// above.
        /// </summary>
        protected override bool FolderExistsCore(string path)
        {
            return _backupLocationApi.AnyObjectVersions(path);
        }
    }
}
