/*
 * Assembles what a backup or offsite-copy job needs before it runs: the job's virtual machine
 * record, its host record and the encryption key to use. Each public method opens one read unit of
 * work from the config provider, does every lookup inside its using block so the unit is disposed
 * before the method returns, and picks the key in the same order: the VM override, then the host
 * override, then the master key. Only the offsite-copy method checks that the host and VM exist
 * and throws coded exceptions. Neither method reads its parameters argument.
 */
using System;
using System.Reflection;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Controllers.Helpers
{
    public class PreloadedConfigProvider : IPreloadedConfigProvider
    {
        #region Fields

        private readonly ILogProvider logProvider;
        private readonly IConfig configProvider;

        #endregion

        #region Constructors

        public PreloadedConfigProvider(IConfig configProvider, ILogProvider logProvider)
        {
            // A null log provider is replaced by BlankLogProvider, so Log can trace without any
            // null check.
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.configProvider = configProvider;
        }

        #endregion

        #region Methods

        public BackupPreloadedConfig GetBackupConfig(BackupParameters backupParameters, Job job)
        {
            var preloadConfig = new BackupPreloadedConfig();
            Log(MethodBase.GetCurrentMethod().Name, "Getting backup preloaded config data");

            // All reads share this one unit of work, so the master key lookup must also happen
            // before the block ends.
            using (var configUow = configProvider.GetConfigUow(false))
            {
                preloadConfig.VirtualMachine = configUow.VirtualMachines.Get(job.VirtualMachineDbId, false);
                preloadConfig.HostMachine = configUow.Hosts.Get(job.HostId, false);

                // A non-empty VM override wins; a null or empty one falls through to the host
                // override, and then to the master key. Example: VM override "" and host override
                // "K1" gives "K1".
                preloadConfig.EncryptionKey = preloadConfig.VirtualMachine.EncryptionKeyOverride;
                if (string.IsNullOrEmpty(preloadConfig.EncryptionKey))
                    preloadConfig.EncryptionKey = preloadConfig.HostMachine.EncryptionKeyOverride;
                if (string.IsNullOrEmpty(preloadConfig.EncryptionKey))
                    preloadConfig.EncryptionKey = configUow.MasterEncryptionKeys.Get().Key;

                Log(MethodBase.GetCurrentMethod().Name, "Preloaded Host and VM retrieved from config db");
            }

            Log(MethodBase.GetCurrentMethod().Name, "Preloaded backup config data retrieved");

            return preloadConfig;
        }

        public OffsiteCopyPreloadedConfig GetOffsiteCopyConfig(OffsiteCopyParameters offsiteCopyParameters, Job job)
        {
            var preloadConfig = new OffsiteCopyPreloadedConfig();
            Log(MethodBase.GetCurrentMethod().Name, "Getting offsite copy preloaded config data");

            using (var configUow = configProvider.GetConfigUow(false))
            {
                preloadConfig.HostMachine = configUow.Hosts.Get(job.HostId, false);
                if (preloadConfig.HostMachine == null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, $"Host ID: {job.HostId} does not exist");
                    // The message is an error code, the "|^|" separator and the missing host ID.
                    throw new Exception("PRELOADEDCONFIGPROVIDER_001|^|" + job.HostId);
                }

                preloadConfig.VirtualMachine = configUow.VirtualMachines.Get(job.VirtualMachineDbId, false);
                if (preloadConfig.VirtualMachine == null)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        $"Virtual Machine System ID: {job.VirtualMachineSystemId} does not exist");
                    // The VM is looked up by its database ID, but the log and the exception
                    // message carry its system ID.
                    throw new Exception("ALTERR_PRELOADEDCONFIGPROVIDER_001|^|" + job.VirtualMachineSystemId);
                }

                //Find Encryption Key
                if (!string.IsNullOrEmpty(preloadConfig.VirtualMachine.EncryptionKeyOverride))
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Retrieving VM Encryption Key Override");
                    preloadConfig.EncryptionKey = preloadConfig.VirtualMachine.EncryptionKeyOverride;
                }
                else if (!string.IsNullOrEmpty(preloadConfig.HostMachine.EncryptionKeyOverride))
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Retrieving Host Encryption Key Override");
                    preloadConfig.EncryptionKey = preloadConfig.HostMachine.EncryptionKeyOverride;
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Retrieving master encryption key");
                    preloadConfig.EncryptionKey = configUow.MasterEncryptionKeys.Get().Key;
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Preloaded offsite copy config data retrieved");

            return preloadConfig;
        }

        #region Logging

        /// <summary>
        /// Traces under a label built from the runtime type name, so a subclass logs under its own
        /// type, and from the caller's method name.
        /// </summary>
        protected void Log(string methodName, string message)
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
        }

        #endregion

        #endregion
    }
}
