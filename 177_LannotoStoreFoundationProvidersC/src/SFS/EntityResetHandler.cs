/*
 * Resets one entity. It first deletes the entity through the delete-entity provider, then the
 * StartFromScratch.bin trigger in the entity folder, then the folder if it is empty. A failed
 * entity or trigger delete throws StoreFoundationException, so a failed entity deletion leaves the
 * trigger in place. A folder that cannot be removed only logs a warning.
 */
using System;

using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.DeleteEntity;
using Lannoto.Store.Foundation.Contracts.SFS;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.SFS
{
	internal class EntityResetHandler : IResetHandler
	{
		private readonly IDeleteEntityProvider _deleteEntityProvider;
		private readonly EntityIdentifier _entity;
		private readonly ResetCorruptionDetail _resetDetail;
		private readonly BaseRootPathProvider _rootPathProvider;
		private readonly IBackupLocationManager _backupLocationManager;

		public EntityResetHandler(IDeleteEntityProvider deleteEntityProvider, EntityIdentifier entity, ResetCorruptionDetail resetDetail,
			BaseRootPathProvider rootPathProvider, IBackupLocationManager backupLocationManager)
		{
			_deleteEntityProvider = deleteEntityProvider;
			_entity = entity;
			_resetDetail = resetDetail;
			_rootPathProvider = rootPathProvider;
			_backupLocationManager = backupLocationManager;
		}

		public void PerformReset()
		{
			DeleteEntity();

			// This path ends with a slash and serves both as the base for the trigger file path
			// and as the folder removed at the end.
			var relativeRealmPath = _rootPathProvider.GetEntityFolder(_resetDetail.RealmId, _entity) + "/";
			var startFromScratchPath = PathHelpers.Combine(relativeRealmPath, "StartFromScratch.bin");
			if (!_backupLocationManager.DeleteFile(startFromScratchPath))
			{
				throw new StoreFoundationException("FailedToDeleteFile");
			}

			Tracer.Info("Deleting entity folder " + relativeRealmPath);
			if (!_backupLocationManager.DeleteFolderIfEmpty(relativeRealmPath))
			{
				Tracer.Warn("Could not delete realm folder " + relativeRealmPath);
			}
		}

		private void DeleteEntity()
		{
			Tracer.Info("Deleting entity", _entity);
			var result = _deleteEntityProvider.DeleteEntity(_entity);
			switch (result)
			{
				case GroundLayerOperationStatus.Success:
					break;
				case GroundLayerOperationStatus.StorageFailure:
				// A missing entity counts as a failure here, the same as a storage failure.
				case GroundLayerOperationStatus.EntityNotFound:
					throw new StoreFoundationException("FailedToDeleteFile");
				default:
					// Any other status throws NotSupportedException rather than being ignored.
					throw new NotSupportedException($"Delete entity result {result} not supported");
			}
		}
	}
}
