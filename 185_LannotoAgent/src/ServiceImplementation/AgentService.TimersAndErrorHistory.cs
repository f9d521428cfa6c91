/*
 * Runs the agent's background timer work, its start-up follow-up after an install, and two groups
 * of remote endpoints. The timer handlers poll for product updates, renew license activations and
 * re-test Hyper-V host connectivity, and each one catches and logs its own exceptions.
 * PostInitialiseOperations recomputes the next backup, offsite-copy and verification times, then
 * handles marker files left in the profile folder by the sub-agent installer. The error-history
 * endpoints and the file-system endpoints each check the session token first and then hand the
 * work to a provider. Every outcome, including a failure, is turned into an AgentServiceReturn
 * through Response.Map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Timers;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Base.Comms;
using Lannoto.Base.IO;
using Lannoto.Base.Native.MachineInformation;
using Lannoto.Base.OS;
using Lannoto.Base.Reporting;
using Lannoto.Base.Security;
using Lannoto.Base.Threading;
using Lannoto.Base.Utilities.Comparers;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer.Exceptions;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.CentralMonitoring;
using Lannoto.Contracts.Data.Checkers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Installers.BackupServer;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.NotificationData;
using Lannoto.Contracts.Data.Progress;
using Lannoto.Contracts.Data.Reporting;
using Lannoto.Contracts.Data.Results.BackupServer;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Contracts.Data.VirtualEnvironment;
using Lannoto.Contracts.Data.VirtualEnvironmentManagement;
using Lannoto.Contracts.Exceptions;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Installers;
using Lannoto.Providers.MspClient.Interfaces.Data;
using Lannoto.Resources.Strings;
using WelleRix.Contracts.Dto;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Enums.Retention;
using WelleRix.Contracts.Dto.Notification;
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
		private Object cmcLock;
		private readonly Dictionary<string, IVmwareGuestHelperProvider> activeGuestAgentHelpers;
		private readonly object upgradeLock;
		private readonly object progressLock;
		private DateTime lastRequestedProgressListDate;
		/// <summary>
		/// Version string of the running agent; it is compared against the latest published version
		/// and sent with every license activation request.
		/// </summary>
		private string agentProductVersion;

		/// <summary>
		/// Forwards the summary provider's update event to the MSP portal by re-sending the
		/// infrastructure report.
		/// </summary>
		private void VirtualMachineSummaryProviderUpdateMspEventHandler(
			object sender, EventArgs e)
		{
			providerFactory.MspProvider.PortalSendInfrastructure(false);
		}

		/// <summary>
		/// Runs after start-up in three steps: refresh the next-run times of all VMs, then act on
		/// the upgrade-completed marker, then act on the rolled-back marker. Each marker block has
		/// its own try/catch, so a failure in one block does not stop the other.
		/// </summary>
		public void PostInitialiseOperations()
		{
			using (IConfigContext cc = providerFactory.Config.DbContext)
			using (IConfigUow uow = cc.CreateUnitOfWork(true))
			{
				// The list is materialised once so the same VM set is passed to all three update
				// calls below.
				List<VirtualMachine> vms = uow
					.VirtualMachines
					.Get(false)
					.ToList();

				// The schedule-to-VM subscriptions are fetched once and shared by the three
				// updates, so all three computations see the same schedule data.
				var leftJoinedBackupSchedulesToVms
					= uow.BackupSchedules.GetBackupScheduleSubscriptions();

				providerFactory.VirtualMachineSummaryProvider.UpdateNextBackupTime(
					vms, leftJoinedBackupSchedulesToVms, true);

				providerFactory.VirtualMachineSummaryProvider.UpdateNextOffsiteCopyTime(
					vms, leftJoinedBackupSchedulesToVms, true);

				providerFactory.VirtualMachineSummaryProvider.UpdateNextVerificationTime(
					vms, leftJoinedBackupSchedulesToVms, true);
			}

			var subagentupgradepath = 
				providerFactory.ProfileFolderProvider.CmcSubAgentUpgradePath;
			// The upgrade work only happens when this marker file is present; without it the
			// method stops after the schedule refresh, apart from the rolled-back check.
			if (FileOp.Exists(subagentupgradepath))
			{
				try
				{
					// The marker is deleted before anything else, so this block runs at most once
					// per marker file, even if a later step throws.
					FileOp.SafeDelete(subagentupgradepath);

					providerFactory.MspProvider
						.SendInstallationStatus(InstallationStatus.Completed);

					// Host credentials stored by the installer are read back here, and every
					// stored host gets the sub-agent reinstalled.
					var hostCredentials = providerFactory.SubAgentInstallerProvider
						.UnprotectAndDeserializeHostCredentials();

					logProvider.Trace(
						logProvider.GetTypeMethodLabel(
							GetType().ToString(),
							System.Reflection.MethodBase.GetCurrentMethod().Name,
							null
						), "Lannoto VM Backup Installation Updated Successful. " + 
						"Sending Update Status and Updating connected Hosts " 
						+ hostCredentials.Count);

					// All installs run inside one try, so an exception from one host's
					// InstallSubAgent skips the remaining hosts. The Completed status has already
					// been sent by that point.
					foreach (HostCredentials hc in hostCredentials)
					{
						var username = hc.Username;
						var password = hc.Password;
						var hostAddress = hc.HostAddress;
						var domain = hc.Domain;
						var cmcVersion = "";
						var cmcKey = new Guid().ToString();

						// Both out results of InstallSubAgent are received but never inspected
						// here.
						bool installOperationEnqueued;
						OperationCancelledReason operationCancelledReason;
						InstallSubAgent(cmcVersion, hostAddress, domain, username, 
							password, out installOperationEnqueued, cmcKey, hc.Id, 
							out operationCancelledReason);
					}
				}
				catch (Exception ex)
				{
					logProvider.Trace(
						logProvider.GetTypeMethodLabel(
							GetType().ToString(),
							System.Reflection.MethodBase.GetCurrentMethod().Name,
							null),
						"Failed to update agents after install",
						ex);
				}
			}

			var subagentinstallerrolledbackpath = providerFactory.ProfileFolderProvider
				.CmcInstallerRolledBackPath;
			// A rolled-back marker is handled the same way: the file is deleted first, then the
			// RolledBack status is sent to the MSP provider.
			if (FileOp.Exists(subagentinstallerrolledbackpath))
			{
				try
				{
					FileOp.SafeDelete(subagentinstallerrolledbackpath);

					logProvider.Trace(
						logProvider.GetTypeMethodLabel(
							GetType().ToString(),
							System.Reflection.MethodBase.GetCurrentMethod().Name,
							null
						), "Lannoto VM Backup Installation Updated Rolledback. " + 
						"Sending Rolledback instruction");
					providerFactory.MspProvider.SendInstallationStatus(
						InstallationStatus.RolledBack);
				}
				catch (Exception ex)
				{
					logProvider.Trace(
						logProvider.GetTypeMethodLabel(
							GetType().ToString(),
							System.Reflection.MethodBase.GetCurrentMethod().Name,
							null),
						"Rolledback notification failed",
						(ex));
				}
			}
		}

		/// <summary>
		/// Each of the three timer callbacks below delegates straight to its matching Handle
		/// method, which does its own exception logging.
		/// </summary>
		private void CheckForUpdatesTimerElapsedEvent(object sender, ElapsedEventArgs args)
		{
			HandleCheckForUpdates();
		}
		
		private void LicenseActivationsTimerElapsedEvent(
			object sender, ElapsedEventArgs args)
		{
			HandleLicenseActivations();
		}

		private void HostsConnectivityTimerElapsedEvent(object sender, ElapsedEventArgs args)
		{
			HandleHostsConnectivity();
		}

		/// <summary>
		/// Checks for a newer product version only when the CheckForFuture flag is set. The minimum
		/// gap between checks is 7 days when WaitSevenDays is set and 1 day otherwise. For example,
		/// if the last check was 3 days ago, nothing happens with WaitSevenDays set, but a check
		/// runs without it. A null last-checked date triggers a check straight away.
		/// </summary>
		private void HandleCheckForUpdates()
		{
			try
			{
				using (IConfigContext cc = providerFactory.Config.DbContext)
				using (IConfigUow uow = cc.CreateUnitOfWork(false))
				{
					bool canCheckForUpdate = uow.Globals.GetState(Globals.ProductUpdate_CheckForFuture);

					bool waitSevenDays = uow.Globals.GetState(Globals.ProductUpdate_WaitSevenDays);

					if (canCheckForUpdate)
					{
						bool shouldCheckForFuture = false;

						DateTime? lastCheckedDate = uow.Globals.GetDate(Globals.ProductUpdate_LastUpdateCheckedDate);

						if (waitSevenDays)
						{
							if (lastCheckedDate == null || DateTime.Now.Subtract((DateTime)lastCheckedDate).TotalDays >= 7)
							{
								shouldCheckForFuture = true;
							}
						}
						else
						{
							if (lastCheckedDate == null || DateTime.Now.Subtract((DateTime)lastCheckedDate).TotalDays >= 1)
							{
								shouldCheckForFuture = true;
							}
						}

						if (shouldCheckForFuture)
						{
							// If this call or the comparison throws, the last-checked date is not
							// saved, so the check is retried on the next timer tick.
							CheckForUpdateDetails checkForUpdateResult = providerFactory.LicensingProvider.CheckForUpdate(true);

							// Result 1 means the latest version is newer, -1 means the running
							// version is newer, and -2 means the comparison failed. A result of 0
							// matches none of the branches and is not logged.
							int compareResult = VersionComparing.CompareTwoClientVersions(agentProductVersion, checkForUpdateResult.LatestVersion);

							if (compareResult == 1)
							{
								logProvider.Trace(
									MethodBase.GetCurrentMethod().Name,
									$"There is an update available. Latest Version is: {checkForUpdateResult.LatestVersion} while current version is: {agentProductVersion}. Adding Callback");

								// An available update is only queued as a ProductUpdate callback
								// here; nothing in this method installs it.
								providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
									new CallbackArgument(
										CallbackArgumentType.ProductUpdate, checkForUpdateResult),
									true);
							}
							else if (compareResult == -1)
							{
								logProvider.Trace(
									MethodBase.GetCurrentMethod().Name,
									$"The current version ({agentProductVersion}) is greater than the latest version ({checkForUpdateResult.LatestVersion}). Ignoring...");
							}
							else if (compareResult == -2)
							{
								logProvider.Trace(
									MethodBase.GetCurrentMethod().Name,
									$"An error has occured while comparing Latest Version: {checkForUpdateResult.LatestVersion} to current version: {agentProductVersion}");
							}

							// The date is stored for every comparison result, including -2, so the
							// next check waits for the full interval.
							uow.Globals.Set(
								Globals.ProductUpdate_LastUpdateCheckedDate, DateTime.Now);
							uow.SaveChanges();
						}
					}
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occured while handling check for update", e);
			}
		}

		/// <summary>
		/// Re-activates license keys at most once every 7 days, tracked through the
		/// "ProductUpdate_LastLicenseCheckedDate" global. One activation is sent for the agent
		/// itself, then one for each host of any type. The inner catch reports activation errors.
		/// The outer catch covers failures in opening the config context.
		/// </summary>
		private void HandleLicenseActivations()
		{
			try
			{
				using (IConfigContext cc = providerFactory.Config.DbContext)
				using (IConfigUow uow = cc.CreateUnitOfWork(false))
				{
					try
					{
						DateTime? lastCheckedDate = uow.Globals.GetDate("ProductUpdate_LastLicenseCheckedDate");

						if (lastCheckedDate == null || DateTime.Now.Subtract((DateTime)lastCheckedDate).TotalDays >= 7)
						{
							// The agent's own activation passes the literal type 3, an empty
							// license key and the "AHB" argument, unlike the per-host calls that
							// follow.
							providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(ProductPollingActionType.CheckLicensingAndUpdates, downloadId, 3, agentProductVersion,
								"", hardwareId, "AHB");
							IEnumerable<Host> activeHosts = uow.Hosts.Get(HostType.All, false);

							foreach (Host idk in activeHosts)
							{
								// A missing license key and a null or empty host hardware ID are
								// both sent as empty strings.
								providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(ProductPollingActionType.CheckLicensingAndUpdates, downloadId, (int)idk.HostType, agentProductVersion,
									idk.LicenseKeyId ?? "", hardwareId, string.IsNullOrEmpty(idk.HardwareId) ? "" : idk.HardwareId);
							}

							// The date is only written after every activation call has been
							// issued. If any call throws, it is not written and all activations
							// are retried on the next tick.
							uow.Globals.Set("ProductUpdate_LastLicenseCheckedDate", DateTime.Now);
							uow.SaveChanges();
						}
					}
					catch (Exception e)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occured while activating license keys", e);
					}
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occured while handling license activations", e);
			}
		}

		private void HandleHostsConnectivity()
		{
			try
			{
				bool shouldSave = false;

				using (IConfigContext cc = providerFactory.Config.DbContext)
				using (IConfigUow uow = cc.CreateUnitOfWork(false))
				{
					IEnumerable<Host> activeHosts = uow.Hosts.Get(HostType.HyperV, false).
						Where(host => !host.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase)
							&& !host.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase));

					foreach (Host idk in activeHosts)
					{
						try
						{
							// The test response carries both a failure reason, which is mapped to
							// an accessibility status, and the host's reported version.
							HostConnectionResponse hostConnectionResponse = providerFactory.WindowsConnectionProvider.TestMachineConnectionStatus(idk);

							HostAccessibilityStatus computedHostAccessibilityStatus = Host.MapFailedHostConnectionReasonToAccessibilityStatus(hostConnectionResponse.FailedHostConnectionReason);

							if (idk.HostAccessibiltyStatus != computedHostAccessibilityStatus)
							{
								uow.Hosts.SetAccessibilityStatus(idk.ID, computedHostAccessibilityStatus);

								shouldSave = true;
							}
							if (!idk.Version.Equals(hostConnectionResponse.Version, System.StringComparison.OrdinalIgnoreCase))
							{
								uow.Hosts.SetVersion(
									idk.ID, hostConnectionResponse.Version);

								shouldSave = true;
							}
						}
						catch (Exception e)
						{
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"An exception occured while testing connection for Host ID: {idk.HostAddress}", e);
							uow.Hosts.SetAccessibilityStatus(idk.ID, HostAccessibilityStatus.NotConnectable);

							shouldSave = true;
						}
					}

					// The save and the portal infrastructure push only happen when at least one
					// host actually changed, so an unchanged run makes no portal call.
					if (shouldSave)
					{
						uow.SaveChanges();
						providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
					}
				}
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occured in Handle Hosts Connectivity", e);
			}
		}
		
		#region IAgentErrorHistory

		/// <summary>
		/// Opens an error-message query filtered by optional date range and VM GUIDs, and returns
		/// the token that the Get and End calls use. queryToken stays null on access denial or
		/// failure.
		/// </summary>
		public AgentServiceReturn BeginErrorMessageQuery(
			string sessionToken, 
			out string queryToken,
			DateTime? from = null, 
			DateTime? to = null, 
			IEnumerable<string> vmGuids = null)
		{
			queryToken = null;

			try
			{
				// The same order is used by every endpoint in this region: verify the session
				// token, call ErrorRepositoryProvider, then map the result. Each endpoint has its
				// own error codes for access denial and for exceptions.
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_264")
					);
				}

				queryToken = ErrorRepositoryProvider.BeginErrorMessageQuery(
					from, to, vmGuids);

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_084", e)
				);
			}
		}

		/// <summary>
		/// isValid is set to false before the try, so it stays false whenever the token check or
		/// the lookup fails.
		/// </summary>
		public AgentServiceReturn IsErrorHistoryQueryTokenValid(
			string sessionToken, string queryToken, out bool isValid)
		{
			isValid = false;

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_265")
					);
				}

				isValid = ErrorRepositoryProvider.IsQueryTokenValid(queryToken);

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_085", e)
				);
			}
		}

		/// <summary>
		/// Pages through the query results. With the default maxItems of Int32.MaxValue, a single
		/// call can return everything, and moreErrorsAvailable tells the caller whether to call
		/// again.
		/// </summary>
		public AgentServiceReturn GetNextErrorMessages(
			string sessionToken, 
			string queryToken, 
			out List<ErrorMessage> errorMessages,
			out bool moreErrorsAvailable, 
			int maxItems = Int32.MaxValue)
		{
			// Out values are set before the try so every return path leaves them defined: a null
			// list and false.
			errorMessages = null;
			moreErrorsAvailable = false;

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_266")
					);
				}

				errorMessages = ErrorRepositoryProvider.GetNextErrorMessages(
					queryToken, out moreErrorsAvailable, maxItems);

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_086", e)
				);
			}
		}

		/// <summary>
		/// Same paging contract as GetNextErrorMessages, but the results come from the repository's
		/// GetNewErrorMessages for the same query token.
		/// </summary>
		public AgentServiceReturn GetNewErrorMessages(
			string sessionToken, 
			string queryToken, 
			out List<ErrorMessage> errorMessages,
			out bool moreErrorsAvailable, 
			int maxItems = Int32.MaxValue)
		{
			errorMessages = null;
			moreErrorsAvailable = false;

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_267")
					);
				}

				errorMessages = ErrorRepositoryProvider.GetNewErrorMessages(
					queryToken, 
					out moreErrorsAvailable, 
					maxItems);

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_087", e)
				);
			}
		}

		/// <summary>
		/// Returns the error messages for the given job IDs within the query. The Full variant
		/// below differs only in calling GetFullErrorMessagesForJobs.
		/// </summary>
		public AgentServiceReturn GetErrorMessagesForJobs(
			string sessionToken, 
			string queryToken,
			IEnumerable<string> jobIds,
			out List<ErrorMessage> errorMessages)
		{
			errorMessages = null;

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_268")
					);
				}

				errorMessages = ErrorRepositoryProvider.GetErrorMessagesForJobs(
					queryToken, jobIds);

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_088", e)
				);
			}
		}

		public AgentServiceReturn GetFullErrorMessagesForJobs(
			string sessionToken,
			string queryToken, 
			IEnumerable<string> jobIds,
			out List<ErrorMessage> errorMessages)
		{
			errorMessages = null;

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_269")
					);
				}

				errorMessages = ErrorRepositoryProvider.GetFullErrorMessagesForJobs(
					queryToken, jobIds);

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_089", e)
				);
			}
		}

		/// <summary>
		/// Looks up messages by error ID. It reuses the error codes 268 and 088 from
		/// GetErrorMessagesForJobs, so those codes alone do not tell the two calls apart.
		/// </summary>
		public AgentServiceReturn GetErrorMessages(
			string sessionToken,
			string queryToken,
			IEnumerable<string> errorIds,
			out List<ErrorMessage> errorMessages)
		{
			errorMessages = null;

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_268")
					);
				}

				errorMessages = ErrorRepositoryProvider.GetErrorMessages(
					queryToken, errorIds);

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_088", e)
				);
			}
		}

		/// <summary>
		/// Full-message variant of GetErrorMessages. It shares codes 269 and 089 with
		/// GetFullErrorMessagesForJobs.
		/// </summary>
		public AgentServiceReturn GetFullErrorMessages(
			string sessionToken,
			string queryToken,
			IEnumerable<string> errorIds,
			out List<ErrorMessage> errorMessages)
		{
			errorMessages = null;

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_269")
					);
				}

				errorMessages = ErrorRepositoryProvider.GetFullErrorMessages(
					queryToken, errorIds);

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_089", e)
				);
			}
		}

		/// <summary>
		/// Ends the query on the repository side. After this the token is used by no further call
		/// in this region.
		/// </summary>
		public AgentServiceReturn EndErrorMessageQuery(
			string sessionToken, string queryToken)
		{
			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_270")
					);
				}

				ErrorRepositoryProvider.EndErrorMessageQuery(queryToken);

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_090", e)
				);
			}
		}

		#endregion

		#region IAgentFileSystem

		/// <summary>
		/// A null host means the agent's own machine; a Hyper-V host goes through the remote
		/// environment provider. VMware and any other host type return an Exception result carrying
		/// a NotSupportedException with no code, and exists stays false.
		/// </summary>
		public AgentServiceReturn FileExists(
			string sessionToken, Host host, string fileLocation, out bool exists)
		{
			exists = false;

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_284")
					);
				}

				if (host == null)
				{
					exists = providerFactory.AgentEnvironmentProvider.FileExists(
						fileLocation);
				}
				else
				{
					switch (host.HostType)
					{
						case Lannoto.Contracts.Data.Config.HostType.HyperV:
							exists = hyperVRemoteHostEnvironmentProvider.FileExists(host, fileLocation);
							break;
						case Lannoto.Contracts.Data.Config.HostType.VMware:
							return Response.Map(
								AgentServiceReturnResult.Exception, 
								new NotSupportedException());
						default:
							return Response.Map(
								AgentServiceReturnResult.Exception, 
								new NotSupportedException());
					}
				}

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception, 
					new Exception("ALTERR_AGENTSERVICE_104", e)
				);
			}
		}

		public AgentServiceReturn GetFileList(
			string sessionToken, 
			Host host, 
			string path,
			List<string> allowedFileExtensions,
			out List<LannotoFileInfo> foundFiles)
		{
			// foundFiles starts as an empty list rather than null, so a denied or failed call
			// still hands back an empty list.
			foundFiles = new List<LannotoFileInfo>();

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_285")
					);
				}

				if (host == null)
				{
					foundFiles = providerFactory.AgentEnvironmentProvider.GetFileList(
						path, allowedFileExtensions);
				}
				else
				{
					switch (host.HostType)
					{
						case Lannoto.Contracts.Data.Config.HostType.HyperV:
							foundFiles = hyperVRemoteHostEnvironmentProvider.GetFileList(host, path, allowedFileExtensions);
							break;
						case Lannoto.Contracts.Data.Config.HostType.VMware:
							return Response.Map(
								AgentServiceReturnResult.Exception, 
								new NotSupportedException());
						default:
							return Response.Map(
								AgentServiceReturnResult.Exception, 
								new NotSupportedException());
					}
				}

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception,
					new Exception("ALTERR_AGENTSERVICE_105", e));
			}
		}

		/// <summary>
		/// Creates folderName under parentPath, either locally (null host) or on a Hyper-V host.
		/// The provider reports failure through its return value and sets two ref flags that
		/// explain why. newFolderPath starts as an empty string and is filled by the provider.
		/// </summary>
		public AgentServiceReturn CreateNewDirectory(
			string sessionToken, Host host, string parentPath, string folderName, out string newFolderPath)
		{
			newFolderPath = "";

			try
			{
				if (!VerifySessionToken(sessionToken))
				{
					return Response.Map(
						AgentServiceReturnResult.AccessDenied,
						new Exception("ALTERR_AGENTSERVICE_286")
					);
				}

				bool errorFilenameAlreadyExists = false;
				bool errorFolderAlreadyExists = false;
				bool createNewDirectorySuccess = false;

				if (host == null)
				{
					createNewDirectorySuccess = providerFactory
						.AgentEnvironmentProvider.CreateNewDirectory(parentPath, 
							folderName, 
							ref newFolderPath,
							ref errorFolderAlreadyExists,
							ref errorFilenameAlreadyExists);
				}
				else
				{
					switch (host.HostType)
					{
						case Lannoto.Contracts.Data.Config.HostType.HyperV:
							createNewDirectorySuccess = hyperVRemoteHostEnvironmentProvider
								.CreateNewDirectory(host, 
									parentPath, 
									folderName, 
									ref newFolderPath, 
									ref errorFolderAlreadyExists,
									ref errorFilenameAlreadyExists);
							break;
						case Lannoto.Contracts.Data.Config.HostType.VMware:
							// Unlike FileExists and GetFileList, the unsupported host types here
							// carry their own codes, 242 and 243.
							return Response.Map(
								AgentServiceReturnResult.Exception, 
								new NotSupportedException("ALTERR_AGENTSERVICE_242"));
						default:
							return Response.Map(
								AgentServiceReturnResult.Exception, 
								new NotSupportedException("ALTERR_AGENTSERVICE_243"));
					}
				}

				// On failure the filename-exists flag is checked first, so if both flags are set
				// the caller gets code 394. If neither flag is set, the generic code 396 is
				// returned.
				if (!createNewDirectorySuccess)
				{
					if (errorFilenameAlreadyExists)
					{
						return Response.Map(
							AgentServiceReturnResult.Exception,
							new Exception("ALTERR_AGENTSERVICE_394"));
					}

					if (errorFolderAlreadyExists)
					{
						return Response.Map(
							AgentServiceReturnResult.Exception,
							new Exception("ALTERR_AGENTSERVICE_395"));
					}

					return Response.Map(
						AgentServiceReturnResult.Exception,
						new Exception("ALTERR_AGENTSERVICE_396"));
				}

				return Response.Map(AgentServiceReturnResult.Success);
			}
			catch (Exception e)
			{
				return Response.Map(
					AgentServiceReturnResult.Exception,
					new Exception("ALTERR_AGENTSERVICE_106", e)
				);
			}
		}

		#endregion
	}
}
