/*
 * Resets the whole backup root: every object under the root directory except the root trigger
 * file, then the trigger, then the root folder if empty. A failed file or trigger delete throws
 * StoreFoundationException, so the trigger survives any earlier failure. An undeletable root
 * folder only logs a warning.
 */
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.SFS;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.SFS
{
	internal class RootResetHandler : IResetHandler
	{
		private readonly BaseRootPathProvider _rootPathProvider;
		private readonly IBackupLocationManager _backupLocationManager;

		public RootResetHandler(BaseRootPathProvider rootPathProvider, IBackupLocationManager backupLocationManager)
		{
			_rootPathProvider = rootPathProvider;
			_backupLocationManager = backupLocationManager;
		}

		public void PerformReset()
		{
			var startFromScracthFilePath = _rootPathProvider.GetRootStartFromScratchFilePath();
			Tracer.Info("Deleting all files in root " + _backupLocationManager.RootDir);
			// The trigger path from the path provider must equal a listed group key exactly, or
			// the filter will not spare it.
			var allFiles = _backupLocationManager.ListObjectInfoGroups(_backupLocationManager.RootDir, listRecursively: true).Where(info => info.Key != startFromScracthFilePath);
			if (!_backupLocationManager.DeleteFiles(allFiles))
			{
				throw new StoreFoundationException("FailedToDeleteFile");
			}

			Tracer.Info("Deleting root SFS trigger file " + startFromScracthFilePath);
			if (!_backupLocationManager.DeleteFile(startFromScracthFilePath))
			{
				throw new StoreFoundationException("FailedToDeleteFile");
			}

			Tracer.Info("Deleting root folder " + _backupLocationManager.RootDir);
			if (!_backupLocationManager.DeleteFolderIfEmpty(_backupLocationManager.RootDir))
			{
				Tracer.Warn("Could not delete root folder " + _backupLocationManager.RootDir);
			}
		}
	}
}
