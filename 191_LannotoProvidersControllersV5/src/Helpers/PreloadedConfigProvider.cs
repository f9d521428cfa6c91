/*
 * Loads from the config database the host, the virtual machine and the encryption key that a
 * backup or offsite copy job needs, inside one unit of work that is disposed before returning. The
 * key is chosen by precedence: the VM's override first, then the host's override, then the master
 * key. An override counts only when it is non-empty. Both methods trace their progress through
 * Log.
 */
using System;
using System.Reflection;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.ControllersV5.Helpers
{
	public class PreloadedConfigProvider : IPreloadedConfigProvider
	{
		private readonly ILogProvider logProvider;
        private readonly IConfig configProvider;

		public PreloadedConfigProvider(IConfig configProvider, ILogProvider logProvider)
		{
			this.logProvider = logProvider ?? new BlankLogProvider();
		    this.configProvider = configProvider;
		}

		/// <summary>
		///	    Gets preloaded config for backup
		/// </summary>
		public BackupPreloadedConfig GetBackupConfig(BackupParameters backupParameters, Job job)
		{
			var preloadedConfig = new BackupPreloadedConfig();
			Log(MethodInfo.GetCurrentMethod().Name, "Getting backup preloaded config data");
		    // The DbContext and the unit of work are both disposed at the end of the block, so
		    // everything needed from them is copied into preloadedConfig first.
		    using(var context = configProvider.DbContext)
			using(var uow = context.CreateUnitOfWork(isReadOnly: false))
			{
				preloadedConfig.VirtualMachine = uow.VirtualMachines.Get(job.VirtualMachineDbId);
				preloadedConfig.HostMachine = uow.Hosts.Get(job.HostId);
				preloadedConfig.EncryptionKey = preloadedConfig.VirtualMachine.EncryptionKeyOverride;

                // Each fallback runs only while the key is still null or empty, so an empty VM
                // override falls through to the host override and then to the master key.
                if (string.IsNullOrEmpty(preloadedConfig.EncryptionKey))
                {
	                preloadedConfig.EncryptionKey = preloadedConfig.HostMachine.EncryptionKeyOverride;
                }

                if (string.IsNullOrEmpty(preloadedConfig.EncryptionKey))
				{
					preloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
				}

				Log(MethodInfo.GetCurrentMethod().Name, "Preloaded Host and VM retrieved from config db");
			}

			Log(MethodInfo.GetCurrentMethod().Name, "Preloaded backup config data retrieved");

			return preloadedConfig;
		}

		/// <summary>
		///	    Gets preloaded config for offsite copy
		/// </summary>
		public OffsiteCopyPreloadedConfig GetOffsiteCopyConfig(OffsiteCopyParameters offsiteCopyParameters, Job job)
		{
			var preloadedConfig = new OffsiteCopyPreloadedConfig();
			Log(MethodInfo.GetCurrentMethod().Name, "Getting offsite copy preloaded config data");
            using (var context = configProvider.DbContext)
			using (var uow = context.CreateUnitOfWork(isReadOnly: false))
			{
				preloadedConfig.HostMachine = uow.Hosts.Get(job.HostId);
				// The host is checked first, so when both records are missing only the host error
				// is raised.
				if (preloadedConfig.HostMachine == null)
				{
					Log(MethodInfo.GetCurrentMethod().Name, string.Format("Host ID: {0} does not exist", job.HostId));
					throw new Exception("PRELOADEDCONFIGPROVIDER_001|^|" + job.HostId);
				}

				preloadedConfig.VirtualMachine = uow.VirtualMachines.Get(job.VirtualMachineDbId);
				// The lookup uses VirtualMachineDbId, while the log line and the error carry
				// VirtualMachineSystemId.
				if (preloadedConfig.VirtualMachine == null)
				{
					Log(MethodInfo.GetCurrentMethod().Name, string.Format("Virtual Machine System ID: {0} does not exist", job.VirtualMachineSystemId));
					throw new Exception("ALTERR_PRELOADEDCONFIGPROVIDER_001|^|" + job.VirtualMachineSystemId);
				}
				// get encryption key

				//  (1) VM Encryption Key Override, if Key Override > 0,
				if (!string.IsNullOrEmpty(preloadedConfig.VirtualMachine.EncryptionKeyOverride))
				{
					Log(MethodInfo.GetCurrentMethod().Name, "Retrieving VM Encryption Key Override");
					preloadedConfig.EncryptionKey = preloadedConfig.VirtualMachine.EncryptionKeyOverride;
				}
				//  (2) Else Use Host Encryption Key Override, if Key Override > 0,
				else if (!string.IsNullOrEmpty(preloadedConfig.HostMachine.EncryptionKeyOverride))
				{
					Log(MethodInfo.GetCurrentMethod().Name, "Retrieving Host Encryption Key Override");
					preloadedConfig.EncryptionKey = preloadedConfig.HostMachine.EncryptionKeyOverride;
				}
				//  (3) Else Use Master Encryption Key
				else
				{
					Log(MethodInfo.GetCurrentMethod().Name, "Retrieving master encryption key");
					// Reached only when both the VM override and the host override are null or
					// empty.
					preloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
				}
			}

			Log(MethodInfo.GetCurrentMethod().Name, "Preloaded offsite copy config data retrieved");

			return preloadedConfig;
		}

		/// <summary>
		/// Labels the trace with the runtime type name, which is the subclass name when the class
		/// is inherited, together with the method name passed by the caller.
		/// </summary>
		protected void Log(string methodName, string message)
		{
			logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
		}
	}
}
