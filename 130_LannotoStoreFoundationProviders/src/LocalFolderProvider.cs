/*
 * Builds the session's folder layout from the configured options: a fresh GUID-named temp folder
 * per instance, and a per-realm working folder. Both path providers come from one
 * LocalRealmPathProvider, with the temp one taken from its TempFolderPathProvider. Purges delete
 * whole folder trees and only log failures.
 */
using System;
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Kernel.Utilities;

namespace Lannoto.Store.Foundation.Providers
{
	internal class LocalFolderProvider : ILocalFolderProvider
	{
		public string SessionTempFolder { get;}

		public string SessionWorkingFolder { get; }

		private readonly LocalRealmPathProvider _localRealmPathProvider;

		public IRealmPathProvider LocalRealmPathProvider
		{
			get { return _localRealmPathProvider; }
		}

		public IRealmPathProvider TempRealmPathProvider
		{
			get { return _localRealmPathProvider.TempFolderPathProvider; }
		}

		public LocalFolderProvider(IOperativeOptions operativeOptions, Guid realmId)
		{
			var guid = Guid.NewGuid();
			// The "N" format gives 32 hex digits without hyphens, so each instance gets its own
			// temp folder.
			SessionTempFolder = Path.Combine (PathHelpers.FixLongPath(operativeOptions.TempFolder), guid.ToString("N"));
			// Unlike the temp folder, this path depends only on the realm, so it is the same for
			// every session of that realm.
			SessionWorkingFolder = Path.Combine(PathHelpers.FixLongPath(operativeOptions.WorkingFolder), PathHelpers.GetRealmDirectoryName(realmId));

			_localRealmPathProvider = new LocalRealmPathProvider(SessionTempFolder, SessionWorkingFolder);

			Tracer.Info("Temp folder:    " + SessionTempFolder, this);
			Tracer.Info("Working folder:    " + SessionWorkingFolder, this);
		}

		/// <summary>
		/// Each call adds a new GUID subfolder under the session temp folder; the callback handed
		/// to the lease purges that subfolder.
		/// </summary>
		public ILease<IRealmPathProvider> GetUniqueTempSubFolderPathProvider()
		{
			var uniqueWorkingFolder = Path.Combine(SessionTempFolder, Guid.NewGuid().ToString("N"));
			
			Tracer.Debug("Unique temp subfolder:    " + uniqueWorkingFolder, this);

			return Lease.Create(new RealmFolderPathProvider(uniqueWorkingFolder, UncompressedFilenameProvider.Instance), 
				pathProvider =>
				{
					PurgeLocalFolder(pathProvider.RealmPath);
				});
		}

		public void PurgeTempFolder()
		{
			PurgeLocalFolder(SessionTempFolder);
		}

		public void PurgeEntityFolder(EntityIdentifier entity)
		{
			PurgeLocalFolder(LocalRealmPathProvider.GetEntityFolder(entity));
		}

		/// <summary>
		/// A missing folder is skipped, and delete errors are only logged, so callers never see a
		/// purge exception.
		/// </summary>
		private void PurgeLocalFolder(string folder)
		{
			try
			{
				Tracer.Info("Purging local folder " + folder, this);
				if (Directory.Exists(folder))
				{
					Directory.Delete(folder, true);
				}
			}
			catch (Exception ex)
			{
				Tracer.Warn("Failed to purge local folder", ex, this);
			}
		}
	}
}
