/*
 * Chooses which restore locator serves a given backup location and forwards the restore-details
 * request to it. Three locators are held behind Lazy wrappers, so each is built only when a
 * location of its kind is first seen and is then reused by later calls on this instance.
 * GetRestoreDetails asks each locator's static SupportsBackupLocation in a fixed order, and the
 * first match wins. A location that none of them accepts raises NotSupportedException.
 */
using System;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.BackupData.Managers
{
    public class AgentRestoreLocator : IRestoreLocator
    {
        private readonly Lazy<IRestoreLocator> _virtualMachineRestoreLocator;
        private readonly Lazy<IRestoreLocator> _aosClientRestoreLocator;
        private readonly Lazy<IRestoreLocator> _backupAgentClientRestoreLocator;

        #region Constructors

        public AgentRestoreLocator(string rootFolderName, Guid? installationId, string tempFolder, Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> backupHistoryManagerFactory, IBackupLocationPoolManager backupLocationPoolManager, IProfileFolderProvider profileFolderProvider, IConnectionManager connectionManager)
        {
            // The server and agent locators receive only whether an installation id is present, as
            // their configuredEntitiesOnly flag; the id itself reaches only RestoreLocator.
            _virtualMachineRestoreLocator = new Lazy<IRestoreLocator>(() => new RestoreLocator(rootFolderName, installationId, tempFolder, backupHistoryManagerFactory, backupLocationPoolManager, null));
            _aosClientRestoreLocator = new Lazy<IRestoreLocator>(() => new AosClientRestoreLocator(profileFolderProvider, installationId.HasValue));
            _backupAgentClientRestoreLocator = new Lazy<IRestoreLocator>(() => new BackupAgentClientRestoreLocator(connectionManager, installationId.HasValue));
        }

        #endregion

        public EntityRestoreDetails[] GetRestoreDetails(BackupLocation location, EntityIdentifier.EntityTypes entityType, EntityIdentifier[] onlyForEntities, CancellationToken cancellation)
        {
            IRestoreLocator restoreLocator;

            // Order matters: a local location with a connected host is claimed by the agent
            // locator before RestoreLocator is asked, so such a location never reaches the general
            // locator.
            if (AosClientRestoreLocator.SupportsBackupLocation(location))
            {
                restoreLocator = _aosClientRestoreLocator.Value;
            }
            else if (BackupAgentClientRestoreLocator.SupportsBackupLocation(location))
            {
                restoreLocator = _backupAgentClientRestoreLocator.Value;
            }
            else if (RestoreLocator.SupportsBackupLocation(location))
            {
                restoreLocator = _virtualMachineRestoreLocator.Value;
            }
            else
            {
                throw new NotSupportedException("Backup location is not supported");
            }

            return restoreLocator.GetRestoreDetails(location, entityType, onlyForEntities, cancellation);
        }
    }
}
