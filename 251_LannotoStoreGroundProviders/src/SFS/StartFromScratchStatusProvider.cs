/*
 * Decides whether a backup location's root, a realm or an entity must start from scratch. At each
 * scope it looks for a missing folder or a start-from-scratch marker, and it reports a positive
 * result by throwing ResetException with a Detected detail for that scope. CheckStartFromScratch
 * maps the reason in the parameters to one or more scope checks. Unknown checks root, then realm,
 * then the entity when one is given, so the widest failing scope throws first. When no condition
 * holds, the method returns normally.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Ground.Providers.SFS
{
    internal class StartFromScratchStatusProvider : IStartFromScratchStatusProvider
    {
        private readonly IRootInfoProvider _rootInfoProvider;
        private readonly LocationOperationDescriptor _sessionDescriptor;
        private readonly IBackupLocationManager _backupLocationManager;
        protected readonly BaseRootPathProvider _rootPathProvider;

        public StartFromScratchStatusProvider(
            IRootInfoProvider rootInfoProvider,
            LocationOperationDescriptor sessionDescriptor,
            IBackupLocationManager backupLocationManager,
            BaseRootPathProvider rootPathProvider)
        {
            _rootInfoProvider = rootInfoProvider;
            _sessionDescriptor = sessionDescriptor;
            _backupLocationManager = backupLocationManager;
            _rootPathProvider = rootPathProvider;
        }

        /// <summary>
        /// Checks if start from scratch conditions are met, and throws ResetException when they are.
        /// </summary>
        public void CheckStartFromScratch(StartFromScratchStatusParameters sfsParams)
        {
            switch (sfsParams.Reason)
            {
                case ResetBackupReason.DeleteRoot:
                // The retention cleanup's check of the location (no realm) and of each realm.
                case ResetBackupReason.VasRemoteSFS:
                    // Both reasons lead to the same root check and, if it triggers, to a
                    // DeleteRoot detail.
                    CheckRootSFS(sfsParams);
                    break;

                case ResetBackupReason.DeleteRealm:
                case ResetBackupReason.SuspectedTimeJump:
                    // SuspectedTimeJump gets the same realm check, so it is reported as a
                    // DeleteRealm detail, not under its own reason.
                    CheckRealmSFS(sfsParams);
                    break;

                case ResetBackupReason.DeleteEntity:
                    CheckEntitySFS(sfsParams);
                    break;

                // No particular reason (a realm being opened, or a backup once its realm is known):
                // every scope that the parameters name is checked, widest first.
                case ResetBackupReason.Unknown:
                    CheckRootSFS(sfsParams);
                    CheckRealmSFS(sfsParams);
                    if (sfsParams.Entity != null)
                    {
                        CheckEntitySFS(sfsParams);
                    }
                    break;

                default:
                    // Any other reason fails loudly rather than passing as though no condition
                    // held.
                    throw new System.NotSupportedException($"Reset reason {sfsParams.Reason} not supported");
            }
        }

        private void CheckRootSFS(StartFromScratchStatusParameters sfsParams)
        {
            Tracer.Info("Checking start from scratch for root: " + _sessionDescriptor.RootFolderName, this);

            // A missing root directory triggers the reset before the marker is looked up; the
            // marker check runs only when the directory exists.
            if (!_backupLocationManager.FolderExists(_backupLocationManager.RootDir) ||
                    _rootInfoProvider.RootStartFromScratchFileExists())
            {
                Tracer.Warn("Start from scratch is triggered for root: " + _sessionDescriptor.RootFolderName,
                    this);
                // The root detail carries only the installation id, with no realm or entity.
                throw new ResetException(
                    ResetCorruptionDetail.CreateDeleteRootDetail(sfsParams.InstallationId,
                        ResetBackupTriggerType.Detected), null);
            }
        }

        private void CheckRealmSFS(StartFromScratchStatusParameters sfsParams)
        {
            Tracer.Info($"Checking start from scratch for realm: {sfsParams.RealmId}", this);

            if (!RealmFolderExists(sfsParams.RealmId) ||
                    RealmSfsFileExists(sfsParams.RealmId))
            {
                Tracer.Warn($"Start from scratch is triggered for realm: {sfsParams.RealmId}", this);

                // The realm detail also records the entity type taken from the parameters.
                throw new ResetException(
                    ResetCorruptionDetail.CreateDeleteRealmDetail(sfsParams.InstallationId, sfsParams.RealmId,
                        sfsParams.EntityType, ResetBackupTriggerType.Detected), null);
            }
        }

        private bool RealmFolderExists(System.Guid realmId)
        {
            Tracer.Info($"Checking start from scratch condition (realm folder missing) for realm: {realmId}", this);

            return _backupLocationManager.FolderExists(_rootPathProvider.GetBaseRealmFolder(realmId) + "/");
        }

        private void CheckEntitySFS(StartFromScratchStatusParameters sfsParams)
        {
            Tracer.Info($"Checking start from scratch for entity: {sfsParams.Entity}", this);

            if (EntitySfsConditions(sfsParams.RealmId, sfsParams.Entity))
            {
                Tracer.Warn($"Start from scratch is triggered for entity: {sfsParams.Entity}", this);

                throw new ResetException(
                    ResetCorruptionDetail.CreateDeleteEntityDetail(sfsParams.InstallationId, sfsParams.RealmId,
                        sfsParams.Entity, ResetBackupTriggerType.Detected), null);
            }
        }

        private bool RealmSfsFileExists(System.Guid realmId)
        {
            var realmFolder = _rootPathProvider.GetBaseRealmFolder(realmId);
            var fileOnCloud = PathHelpers.Combine(realmFolder, "StartFromScratch.bin");
            return _backupLocationManager.FileExists(fileOnCloud, false);
        }

        /// <summary>
        /// Returns true when the entity folder is missing or holds a StartFromScratch.bin marker. A
        /// missing folder short-circuits the file lookup.
        /// </summary>
        private bool EntitySfsConditions(System.Guid realmId, EntityIdentifier entity)
        {
            var entityFolder = _rootPathProvider.GetEntityFolder(realmId, entity) + "/";
            var fileOnCloud = PathHelpers.Combine(entityFolder, "StartFromScratch.bin");
            return !_backupLocationManager.FolderExists(entityFolder) || _backupLocationManager.FileExists(fileOnCloud, false);
        }
    }
}
