/*
 * Resets a whole realm in four steps: every object under the realm folder except the
 * StartFromScratch.bin trigger, then the trigger, then the folder if empty, then the realm's hash
 * files. A failing delete throws StoreFoundationException and stops the later steps, so the
 * trigger is removed only after the other files are gone. An undeletable folder only logs a
 * warning.
 */
using System;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.SFS;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.SFS
{
	internal class RealmResetHandler : IResetHandler
	{
		private readonly BaseRootPathProvider _rootPathProvider;
		private readonly IBackupLocationManager _backupLocationManager;
		private readonly ResetCorruptionDetail _resetDetail;
		private readonly IRootInfoProvider _rootInfoProvider;

		public RealmResetHandler(BaseRootPathProvider rootPathProvider, IBackupLocationManager backupLocationManager,
			ResetCorruptionDetail resetDetail, IRootInfoProvider rootInfoProvider)
		{
			_rootPathProvider = rootPathProvider;
			_backupLocationManager = backupLocationManager;
			_resetDetail = resetDetail;
			_rootInfoProvider = rootInfoProvider;
		}

		public void PerformReset()
		{
			var realmDir = _rootPathProvider.GetBaseRealmFolder(_resetDetail.RealmId) + "/";
			var startFromScratchPath = PathHelpers.Combine(realmDir, "StartFromScratch.bin");
			Tracer.Info($"Deleting all files in realm {_resetDetail.RealmId}");
			// Lists recursively and filters on each group's key; the filter is lazy and runs only
			// as DeleteFiles enumerates it.
			var allFiles = _backupLocationManager.ListObjectInfoGroups(realmDir, listRecursively: true).Where(infos => infos.Key != startFromScratchPath);
			if (!_backupLocationManager.DeleteFiles(allFiles))
			{
				throw new StoreFoundationException("FailedToDeleteFile");
			}

			Tracer.Info("Deleting realm SFS trigger file " + startFromScratchPath);
			if (!_backupLocationManager.DeleteFile(startFromScratchPath))
			{
				throw new StoreFoundationException("FailedToDeleteFile");
			}

			Tracer.Info("Deleting realm folder " + realmDir);
			if (!_backupLocationManager.DeleteFolderIfEmpty(realmDir))
			{
				Tracer.Warn("Could not delete realm folder " + realmDir);
			}

			//Safe best effort delete. There may be stale hash files because of errors/retires etc.

			Tracer.Info("Deleting realm hash file if exists");
			DeleteRealmHashFileIfExists();
		}

		private void DeleteRealmHashFileIfExists()
		{
			// Keeps realms whose realm id and installation id both match, and maps each one to a
			// hash path built from its realm selector hash.
			var hashPaths = _rootInfoProvider.ListRealms(_resetDetail.InstallationId)
				.Where(realmDetails => realmDetails.RealmId.Equals(_resetDetail.RealmId) && realmDetails.InstallationId == _resetDetail.InstallationId)
				.Select(realmDetails => _rootPathProvider.GetRealmHashPath(realmDetails.GetRealmSelectorHash())).ToArray();
			// Unlike the deletes above, this uses the best-effort call, yet a false result still
			// throws.
			if (!_backupLocationManager.DeleteFilesBestEffort(hashPaths))
			{
				throw new StoreFoundationException("FailedToDeleteFile");
			}
		}
	}
}
