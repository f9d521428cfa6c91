/*
 * Gets the current mailbox count of an Exchange item-level restore session from a sub agent node,
 * as part of the partial AgentService class. The connection manager finds the host by its id. The
 * host's sub agent proxy handler then runs a delegate that calls the sub agent's Exchange restore
 * interface. Results are captured in locals inside that delegate and copied to the caller after
 * the try block, so they are passed back the same way whether or not the remote call succeeded.
 */
using System;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Events;
using Lannoto.Base;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Agent;
using Lannoto.Contracts.Data.Configuration;
using Lannoto.Contracts.Data.Configuration.Update;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.Enum;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.Operations;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Request;
using Lannoto.Contracts.Data.SelfUpdate;
using Lannoto.Contracts.Data.Software;
using Lannoto.Contracts.Data.VirtualMachines;
using Lannoto.Contracts.Data.VirtualMachines.Properties;
using Lannoto.Contracts.Data.VirtualMachines.Properties.Hyperv;
using Lannoto.Contracts.Data.VirtualMachines.Properties.Vmware;
using Lannoto.Contracts.Data.VirtualMachines.VirtualDisk;
using Lannoto.Contracts.Data.VirtualMachines.VirtualDisk.Base;
using Lannoto.Contracts.Global;
using Lannoto.Contracts.InstantBoot;
using Lannoto.Contracts.JobDataProvider;
using Lannoto.Core;
using Lannoto.Core.Exchange;
using Lannoto.Core.Maintenance.Wmi;
using Lannoto.Core.Request;
using Lannoto.Core.Software.MSP;
using Lannoto.Core.Storage;
using Lannoto.Core.Tracing;
using Lannoto.Providers;
using Lannoto.Providers.BackupData;
using Lannoto.Providers.Common.eDatabases.eNotifications;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Manager;
using Lannoto.Providers.Controllers.Retention;
using Lannoto.Providers.Controllers.Retention.Cleanup;
using Lannoto.Providers.Controllers.Retention.Cleanup.VersionManipulation;
using Lannoto.Providers.Controllers.Retention.Cleanup.VersionManipulation.File;
using Lannoto.Providers.DataTransfer;
using Lannoto.Providers.DataTransfer.Interface;
using Lannoto.Providers.ErrorReporting;
using Lannoto.Providers.FileLevelRestore;
using Lannoto.Providers.History;
using Lannoto.Providers.History.Manager;
using Lannoto.Providers.InstantBoot;
using Lannoto.Providers.Internal.Base;
using Lannoto.Providers.Notifications.Tools;
using Lannoto.Providers.RemoteDataTransfer;
using Lannoto.Providers.RemoteDataTransfer.FileStreamPool;
using Lannoto.Providers.Vss;
using WelleRix.Contracts.Dto;
using Org.Mentalis.Security.Cryptography;
using Newtonsoft.Json;

namespace Lannoto.Agent.ServiceImplementation
{
	public partial class AgentService :
		IAgentService,
		IAgentBackupOperations,
		IAgentConfiguration,
		IAgentConnectionManagement,
		IAgentDriveManagement,
		IAgentErrorHistory,
		IAgentFileSystem,
		IAgentHistory,
		IAgentHostEnvironment,
		IAgentInstantBoot,
		IAgentItemLevelRestore,
		IAgentJobManagement,
		IAgentJobScheduling,
		IAgentLicensing,
		IAgentMaintenance,
		IAgentMigrate,
		IAgentNotifications,
		IAgentOffsiteCopyOperations,
		IAgentProgress,
		IAgentQueries,
		IAgentRestoreOperations,
		IAgentVirtualMachineSummary,
		IAgentReports,
		IAgentCallbacks,
		IAgentInstallers,
		IAgentExchangeItemLevelRestore,
		IAgentCharts,
		IAgentCentralMonitoringConsole,
		IAgentErrorReport,
		IAgentMspLink
	{
		#region Exchange eDatabase initialization of sub agent nodes

		/// <summary>
		/// Get the number of mailboxe on eDatabase
		/// </summary>
		/// <param name="sessionToken">The session token to pass to the sub agent</param>
		/// <param name="exchangeSessionToken">The session token id, in fact its to identify wether its an exchange database or not</param>
		/// <param name="subAgentId">The sub agent id</param>
		/// <param name="currentMailboxCount">The current mailbox count</param>
		/// <returns>The state ok, or not (error)</returns>
		public Lannoto.Contracts.SubAgent.Data.SubAgentServiceReturn ExchangeItemLevelRestoreGetCurrentMailboxCount(string sessionToken, string exchangeSessionToken, string subAgentId, out int currentMailboxCount)
		{
			// Stays null unless the delegate runs and the sub agent call returns, so the caller
			// can receive a null result after an exception is handled.
			Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
			// C# does not let an anonymous method capture an out parameter, so the delegate writes
			// into this local and the value is copied to currentMailboxCount afterwards. Starting
			// at 0 means a failed connection or call reports zero mailboxes.
			int subAgentCurrentMailboxCount = 0;
			try
			{
				// An error from looking up or connecting to the host by subAgentId is caught by
				// the catch block below, like an error from the remote call.
				IHostConnection subAgentHost = _connectionManager.ConnectToHostByID(subAgentId);
				// The call runs through the handler's proxy action, not a proxy held here, so this
				// method never keeps a reference to the service proxy.
				subAgentHost.SubAgentProxyHandler.RunProxyAction(delegate (Lannoto.SubAgent.Interface.ISubAgentService serviceProxy)
				{
					// The proxy is typed as the general sub agent service, so it is cast to the
					// Exchange item-level restore interface. If the proxy does not implement that
					// interface, the cast throws InvalidCastException, which goes to the catch
					// block.
					subAgentServiceReturn = ((Lannoto.SubAgent.Interface.ISubAgentExchangeItemLevelRestore)serviceProxy).ExchangeItemLevelRestoreGetCurrentMailboxCount(sessionToken, exchangeSessionToken, out subAgentCurrentMailboxCount);
				});
			}
			catch (Exception ex)
			{
				// The exception is passed by ref to HandleException. If that method returns
				// instead of throwing, execution continues with the default values set above.
				HandleException(ref ex);
			}
			// Assigned outside the try block so the out parameter is always set before the method
			// returns.
			currentMailboxCount = subAgentCurrentMailboxCount;
			// The result comes back as the sub agent interface type and is explicitly cast to the
			// contracts type that this service returns.
			return (Lannoto.Contracts.SubAgent.Data.SubAgentServiceReturn)subAgentServiceReturn;
		}
		#endregion
	}
}
