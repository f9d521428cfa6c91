/*
 * Completes the backup agent's provider factory with the few members it can serve and stubs for
 * the rest. A default logger can be replaced but not cleared. The VMware guest and cloud storage
 * getters build a fresh provider on each call. Every other property and factory method here throws
 * NotSupportedException as soon as it is read or called. A caller therefore learns that the agent
 * lacks a service at that point, not when the factory is built.
 */
using System;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Vmware.Guest;
using Lannoto.Vmb.SharedContracts.Data.Config;
using IScheduleSearcher = Lannoto.Contracts.Interfaces.Scheduler.IScheduleSearcher;

namespace Lannoto.Factories
{
    /// <summary>
    /// The members of IProviderFactory that serve the engine: its configuration, history,
    /// summaries, notifications and MSP clients. The backup agent has none of them (its
    /// container registers the history and log rotation it uses), so they throw
    /// NotSupportedException here.
    /// </summary>
    public partial class BackupAgentProviderFactory
    {
        /// <summary>
        /// Replaces the default logger only with a non-null provider; a null argument leaves the
        /// current one in place, so this method can never set the logger to null.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logProvider)
        {
            if (logProvider != null)
            {
                DefaultLogger = logProvider;
            }
        }

        /// <summary>
        /// Returns a new guest service provider on every call, passing each argument through
        /// unchanged; nothing is cached, so two calls for the same virtual machine give two
        /// separate providers.
        /// </summary>
        public IVmwareGuestServiceProvider GetVmwareGuestServiceProvider(HostBase host, VirtualMachineBase virtualMachine, IVmwareGuestHelperProvider vmwareGuestHelperProvider, IConfig configProvider, ILogProvider logProvider)
        {
            return new VmwareGuestServiceProvider(host, virtualMachine, vmwareGuestHelperProvider, configProvider, logProvider);
        }

        /// <summary>
        /// Builds a new Azure provider on each call and hands it only the logger.
        /// </summary>
        public RenvaNor.Contracts.CloudStorage.Interfaces.ICloudStorageProvider GetCloudStorageProvider(CloudBackupLocation location, ILogProvider logProvider)
        {
            return new RenvaNor.Providers.Azure.AzureProvider(logProvider);
        }

        /// <summary>
        /// Each of these getters throws on every read rather than once at construction, so the
        /// factory can still be created and passed around; only code that reads one of them fails.
        /// </summary>
        public IConfig Config => throw new NotSupportedException();
        public IVirtualMachineLocatorProvider VirtualMachineLocatorProvider => throw new NotSupportedException();
        public IReplicationSummary ReplicationSummary => throw new NotSupportedException();
        public IScheduleSearcher ScheduleSearcher => throw new NotSupportedException();
        public IArchivedJobProvider ArchivedJobProvider => throw new NotSupportedException();
        public IErrorRepositoryProvider ErrorRepositoryProvider => throw new NotSupportedException();
        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider => throw new NotSupportedException();
        public INotificationProvider NotificationProvider => throw new NotSupportedException();
        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider => throw new NotSupportedException();
        public IBackupAgentInstallerProvider BackupAgentInstallerProvider => throw new NotSupportedException();
        public IInstantBootManagerProvider InstantBootManagerProvider => throw new NotSupportedException();
        public IChartsProvider ChartsProvider => throw new NotSupportedException();
        public IStorageBillingProvider StorageBillingProvider => throw new NotSupportedException();
        public ILogRotationProvider LogRotationProvider => throw new NotSupportedException();
        public IMspProvider MspProvider => throw new NotSupportedException();
        public IMspConfigurationProvider MspConfigurationProvider => throw new NotSupportedException();
        public ICentralMonitoringConsoleProvider CentralMonitoringConsoleProvider => throw new NotSupportedException();
        public IReplicationClientStatusProvider ReplicationClientStatusProvider => throw new NotSupportedException();

        /// <summary>
        /// These factory methods throw before looking at their arguments, so even null arguments
        /// produce NotSupportedException rather than an argument exception.
        /// </summary>
        public IErrorRepositoryProvider GetIErrorRepositoryProviderInstance()
        {
            throw new NotSupportedException();
        }

        public IBackupHistoryManager GetIBackupHistoryManagerInstance(string backupFolderPath, string workingDirectory, string fileName, ILogProvider logger)
        {
            throw new NotSupportedException();
        }

        public IFlrDataTransferProvider GetFlrDataTransferProviderInstance()
        {
            throw new NotSupportedException();
        }
    }
}
