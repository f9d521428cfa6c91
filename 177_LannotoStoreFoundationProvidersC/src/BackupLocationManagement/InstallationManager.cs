/*
 * Saves installation details as a JSON file at a path derived from their Id, and later checks a
 * caller's details against that stored copy. CreateInstallationDetails serializes the details into
 * a memory stream and uploads it without securing it. VerifyInstallationDetails consolidates the
 * file at the same path, downloads and deserializes it, then compares the Id and then the
 * TargetLocation, throwing on the first mismatch. Verification therefore expects a file already
 * written for that Id.
 */
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement
{
    internal class InstallationManager : IInstallationManager
    {
        private readonly IBackupLocationManager _backupLocationManager;
        private readonly BaseRootPathProvider _rootPathProvider;

        public InstallationManager(IBackupLocationManager backupLocationManager, BaseRootPathProvider rootPathProvider)
        {
            _backupLocationManager = backupLocationManager;
            _rootPathProvider = rootPathProvider;
        }

        #region IInstallationManager

        public void CreateInstallationDetails(InstallationDetails installationDetails)
        {
            // The path depends only on the Id, so any details sharing an Id share one file.
            var path = _rootPathProvider.GetInstallationDetailsFilePath(installationDetails.Id);
            Tracer.Info($"Creating installation details {path}", this);
            // The using block disposes the memory stream once the upload call returns.
            using (var stream = Serialize(installationDetails))
            {
                _backupLocationManager.UploadFile(stream, path, fileSecured: false);
            }
        }

        public void VerifyInstallationDetails(InstallationDetails installationDetails)
        {
            var path = _rootPathProvider.GetInstallationDetailsFilePath(installationDetails.Id);
            Tracer.Info($"Verifying installation details {path}", this);
            //To prevent tampering we need to consolidate here before we read it
            //We need to read here otherwise we can get very confusing results where we return stale and/or tampered data
            if (!_backupLocationManager.EnsureConsolidateFile(path, fileSecured: false))
                throw new StoreFileNotFoundException("Could not consolidate installation details file " + path);

            using (var stream = _backupLocationManager.DownloadFile(path, fileSecured: false))
            {
                var downloadedInstallationDetails = Deserialize(stream);
                // A file found under this Id's path but holding another Id is reported as
                // corrupted, not as missing.
                if (installationDetails.Id != downloadedInstallationDetails.Id)
                {
                    var message = $"Installation details ID mismatch. Expected: {installationDetails.Id}, but was: {downloadedInstallationDetails.Id}";
                    Tracer.Error(message, this);
                    throw new StoreFoundationException("FileIsCorrupted", message);
                }

                // The Id has already matched here, so a differing target location means the caller
                // asks for a location this installation does not support.
                if (installationDetails.TargetLocation != downloadedInstallationDetails.TargetLocation)
                {
                    var message = $"Unsupported target location {installationDetails.TargetLocation}. " +
                                  $"Supported target location for installation {downloadedInstallationDetails.Id}: {downloadedInstallationDetails.TargetLocation}";
                    Tracer.Error(message, this);
                    throw new StoreFoundationException("InstallationDetailsUnsupportedTargetLocation", message);
                }
            }
        }

        #endregion

        #region Private methods

        private Stream Serialize(InstallationDetails installationDetails)
        {
            var memStream = new MemoryStream();
            JsonSerializerHelper.SerializeToStream(installationDetails, memStream);
            // Writing leaves the position at the end, so it is rewound to let the upload read the
            // stream from its first byte.
            memStream.Position = 0;
            return memStream;
        }

        private InstallationDetails Deserialize(Stream src)
        {
            var installationDetails = JsonSerializerHelper.DeserializeFromStream<InstallationDetails>(src);
            return installationDetails;
        }

        #endregion
    }
}
