using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Installers.Upgrade;
using Lannoto.Installers.Upgrade.Helpers;
using Lannoto.Providers.SblStore;
using Lannoto.Services.Agent.Interface;
using Lannoto.Store.Services.Contracts;
using DTO = Lannoto.Vmb.SharedContracts.Data.Config;
using RecoveryResponse = Lannoto.Contracts.Mappers.Service.Response;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
	public partial class AgentService : IAgentService
	{
		#region Guest Agent

		public ServiceReturn InstallGuestAgent(List<VssAgentInstallParameters> installInstructions)
        {
			try
            {
				foreach (var instruction in installInstructions)
				{
					// The id is created outside the inner try so the catch block can remove and
					// dispose the helper registered under the same key. It is also handed to the
					// async install, which passes it back to VmwareGuestHelperCompleted.
					string guid = Guid.NewGuid().ToString();

					try
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Processing instruction HostId {instruction.HostId}, VmDbID {instruction.VmDbId}.");

						Lannoto.Vmb.SharedContracts.Data.Config.HostBase hostBase;
						Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine;

						using (IConfigUow config = providerFactory.Config.GetConfigUow())
						{
							hostBase = config.Hosts.GetBase(instruction.HostId);
							virtualMachine = config.VirtualMachines.GetVirtualMachine(instruction.VmDbId);

							//we need to check that the host and virtual machine ids are valid before proceeding.  Also invalid ids could cause problems with deleting items from the dictionary
							if (hostBase == null
								|| virtualMachine == null)
							{
								throw new Exception(Constants.Error.Error.AgentServiceInvalidHostVmPair);
							}
						}

						DTO.VmwareGuestCredential vmwareGuestCredential;

						using (IConfigUow config = providerFactory.Config.GetConfigUow())
						{
							vmwareGuestCredential = config.VmwareGuestCredentials.Get(virtualMachine.VirtualMachineSystemId);
						}

						IVmwareGuestHelperProvider vmwareGuestHelperProvider
							= providerFactory.GetVmwareGuestHelperProvider(hostBase,
							virtualMachine,
							null,
							vmwareGuestCredential,
							String.Empty,
							logProvider);

						IVmwareGuestServiceProvider guestServiceProvider = providerFactory.GetVmwareGuestServiceProvider(hostBase,
							virtualMachine,
							vmwareGuestHelperProvider,
							configProvider,
							logProvider);

						// The helper is registered before the async install starts, so the
						// completion callback can always find and dispose it. If the call below
						// throws, the catch block removes it under the same id.
						lock (activeGuestAgentHelpers)
						{
							activeGuestAgentHelpers.Add(guid, vmwareGuestHelperProvider);
						}

						guestServiceProvider.InitializeServiceOnGuestAsync(
							instruction.Credentials.Domain,
							instruction.Credentials.Username,
							instruction.Credentials.Password,
							guid,
							VmwareGuestHelperCompleted);
					}
					catch (Exception ex)
					{
                        try
                        {
							lock (activeGuestAgentHelpers)
							{
								// The key is absent when the failure happened before registration,
								// such as an invalid host or VM, so there is nothing to dispose.
								if (activeGuestAgentHelpers.ContainsKey(guid))
								{
									IVmwareGuestHelperProvider vmwareGuestHelperProvider = activeGuestAgentHelpers[guid];

									activeGuestAgentHelpers.Remove(guid);
									vmwareGuestHelperProvider.Dispose();
								}
							}
						}
						catch (Exception exIgnore)
                        {
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to dispose VMware Guest Helper", exIgnore);
                        }


						logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Skipped instruction HostId {instruction.HostId}, VmDbID {instruction.VmDbId} due to error: ", ex);

						// A failed instruction is reported to the console, and the loop carries on
						// with the next one.
						SendGuestAgentUiCallback(instruction.HostId,
							instruction.VmSystemId,
							false,
							new Exception(Constants.Error.Error.AgentInstallGuestAgentCannotConnectToHost));
					}
				}

				// OK is returned even when some instructions failed. Per-VM failures reach the
				// console only through the callbacks.
				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
					new Exception(Constants.Error.Error.AgentServiceInternalError, e));
			}
		}

		/// <summary>
		/// Invoked after a successful or unsuccessful installation. It releases the 
		/// installation helper kept in memory (if any) and updates the 
		/// VSS Agent status in the configuration database. It also reports the 
		/// result of the installation to the management console of the appliance
		/// the Agent is linked to (if any)
		/// </summary>
		/// <param name="success">True if the installation has been successful</param>
		/// <param name="ex">Exception that explains the reason for a failed installation.
		/// Null if the installation has been successful</param>
		/// <param name="guid">ID of the installation that has completed</param>
		/// <param name="hostId">ID of the host of the VM where the VSS Agent was to be installed</param>
		/// <param name="virtualMachine">VM where the VSS Agent was to be installed</param>
		private void VmwareGuestHelperCompleted(bool success, Exception ex, string guid, string hostId, Vmb.SharedContracts.Data.Config.VirtualMachineBase virtualMachine)
		{
			/* Clear list of active installations for installing VSS Agent on guests */
			try
			{
				// This call shares the try block with the disposal, so if it throws, the helper is
				// neither removed nor disposed.
				OnConfigurationUpdateTrigger();

				lock (activeGuestAgentHelpers)
				{
					if (activeGuestAgentHelpers.ContainsKey(guid))
					{
						IVmwareGuestHelperProvider vmwareGuestHelperProvider = activeGuestAgentHelpers[guid];

						activeGuestAgentHelpers.Remove(guid);
						vmwareGuestHelperProvider.Dispose();
					}
				}
			}
			catch (Exception exIgnore)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to dispose VMware Guest Helper", exIgnore);
			}

			/* Update the status of the VSS Agent in the config database if the installation was successful */
			try
			{
				// Only a successful install changes the stored agent status. A failed one leaves
				// the previous status in place.
				if (success)
				{
					using (IConfigUow config = providerFactory.Config.GetConfigUow(false))
					{
						config.VirtualMachines.UpdateVirtualMachineAgentStatus(virtualMachine.ID, Vmb.SharedContracts.Data.Config.VssAgentStatus.Operational);

						config.SaveChanges();
					}
				}
			}
			catch (Exception eIgnore)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to send guest agent install completed to the Management Console", eIgnore);
			}

            /* Send the status of the installation to the UI */
            SendGuestAgentUiCallback(hostId, virtualMachine.VirtualMachineSystemId, success, ex);
        }

		/// <summary>
		/// Sends a call to the management console to inform about the 
		/// status of a VSS Agent installation
		/// </summary>
		private void SendGuestAgentUiCallback(string hostId, string virtualMachineSystemId, bool success, Exception ex = null)
		{
			try
			{
				VssAgentInstallCompletedSerializable serializable = new VssAgentInstallCompletedSerializable(hostId, virtualMachineSystemId, success);

				if (null != ex)
				{
					serializable.Error = ErrorMessageHandler.BuildFromException(DateTime.Now,
						ex,
						string.Empty,
						ErrorMessageOperationType.None,
						ErrorMessageSeverity.Error);
				}

				// A false return is logged, not thrown, so a missing console or a full queue never
				// fails the caller.
				if (!providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
					new CallbackArgument(CallbackArgumentType.VssAgentInstalledCallback, new List<VssAgentInstallCompletedSerializable>() { serializable })
					, true))
				{
					logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to send guest agent install completed to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
				}
			}
			catch (Exception eIgnore)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to send guest agent install completed to the Management Console", eIgnore);
			}
		}
		#endregion

		#region Agent Upgrade

		public ServiceReturn UpgradeAgent(string version, string checksum, string thumbprint)
        {
			try
			{
				lock (upgradeLock)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Starting Upgrade Agent");

					string installFolder = Paths.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

					// This check is by process name across the machine. The lock only serialises
					// callers inside this process, so an upgrader started any other way also makes
					// this return OK without launching a second one.
					var currentProcessUpgrader = Process.GetProcessesByName("Lannoto.Installers.Upgrade");

					if (currentProcessUpgrader.Length > 0)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Lannoto Installer Upgrade already running");

						return RecoveryResponse.Map(ServiceReturnResult.OK);
					}

					string src = Paths.Combine(installFolder, @"Lannoto.Installers.Upgrade.exe");
					string dest = Paths.Combine(providerFactory.ProfileFolderProvider.InstallersFolder, @"Lannoto.Installers.Upgrade.exe");

					// The upgrader runs from a copy in the installers folder, not from the install
					// folder. The existing copy is overwritten each time.
					if (FileOp.Exists(src))
						FileOp.SafeCopy(src, dest, true);
					else
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Upgrade tool or Installation Folder Not Found. " + providerFactory.ProfileFolderProvider.InstallersFolder + "; " + src);
						return RecoveryResponse.Map(ServiceReturnResult.Error);
					}

					// Arguments are joined with single spaces into one command line, so a value
					// holding whitespace or a double quote would shift the argument boundaries the
					// upgrader sees; for example a version of "7 1" would arrive as two arguments.
					// Such requests are refused before the process is created.
					if (!IsSafeCommandLineArgument(version) || !IsSafeCommandLineArgument(checksum) || !IsSafeCommandLineArgument(thumbprint))
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Invalid upgrade arguments");
						return RecoveryResponse.Map(ServiceReturnResult.Error);
					}

					Process process = new Process();

					ProcessStartInfo startInfo = new ProcessStartInfo();

					startInfo.FileName = dest;

					startInfo.Arguments = $"{version} {checksum} {thumbprint}";

					startInfo.WindowStyle = ProcessWindowStyle.Hidden;

					// The runas verb only takes effect through shell execute, which is the default
					// for Process on .NET Framework.
					startInfo.Verb = "runas";

					startInfo.CreateNoWindow = true;

					process.StartInfo = startInfo;

					// The process is not awaited. OK means the upgrader was started, not that the
					// upgrade finished.
					process.Start();						

					return RecoveryResponse.Map(ServiceReturnResult.OK);
				}
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

				return RecoveryResponse.Map(ServiceReturnResult.Error, new Exception(Constants.Error.Error.AgentStartUpgradeProcessor, ex));
			}
		}

		/// <summary>
		/// Null passes the check and leaves an empty slot in the joined command line; any value
		/// containing whitespace or a double quote fails.
		/// </summary>
		private static bool IsSafeCommandLineArgument(string value)
		{
			return value == null || !value.Any(c => char.IsWhiteSpace(c) || c == '"');
		}

		/// <summary>
		/// The download goes to Upgrade.exe in the install folder, then is checked by checksum and
		/// by signature thumbprint. Only after both checks pass does it replace
		/// Lannoto.Installers.Upgrade.exe. A file that fails either check stays where it was
		/// downloaded.
		/// </summary>
		private ServiceReturn UpgradeAgentUpgrader(string version, string checksum, string thumbprint)
		{
			try
			{
				lock (upgradeLock)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Starting Upgrade Agent");

					string installFolder = Paths.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

					var currentProcessUpgrader = Process.GetProcessesByName("Lannoto.Installers.Upgrade");

					if (currentProcessUpgrader.Length > 0)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Lannoto Installer Upgrade already running");

						return RecoveryResponse.Map(ServiceReturnResult.OK);
					}

					string destUpgrader = Paths.Combine(installFolder, @"Upgrade.exe");

					// The old file is removed first so DownloadFile writes a fresh file rather
					// than leaving stale content behind if the download fails.
					if (FileOp.Exists(destUpgrader))
						FileOp.SafeDelete(destUpgrader);

					using (WebClient myWebClient = new WebClient())
					{
						myWebClient.DownloadFile(new Uri("https://downloads.vendor.example/VMB_Upgrade_" + version + ".exe"), Paths.Combine(installFolder, @"Upgrade.exe"));
					}

					// The checksum comparison ignores case, so a hex digest in upper or lower case
					// matches.
					if (!String.Equals(checksum, FileHelper.GenerateChecksum(destUpgrader), StringComparison.OrdinalIgnoreCase))
					{
						return RecoveryResponse.Map(ServiceReturnResult.Error, new Exception(Constants.Error.Error.AlarmDirectoryNotFound), null, string.Empty);
					}

					if (!Signature.IsValid(destUpgrader, thumbprint))
					{
						return RecoveryResponse.Map(ServiceReturnResult.Error, new Exception(Constants.Error.Error.AlarmDirectoryNotFound), null, string.Empty);
					}

					string dest = Paths.Combine(installFolder, @"Lannoto.Installers.Upgrade.exe");

					if (FileOp.Exists(dest))
						FileOp.SafeDelete(dest);

					// The file is copied and then deleted instead of moved. If the delete throws,
					// the new upgrader is already in place and the error is still reported.
					File.Copy(destUpgrader, dest, true);

					File.Delete(destUpgrader);

					return RecoveryResponse.Map(ServiceReturnResult.OK);
				}
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

				return RecoveryResponse.Map(ServiceReturnResult.Error, new Exception(Constants.Error.Error.AgentStartUpgradeProcessor, ex));
			}
		}

		#endregion

		#region Instant Boot

		/// <summary>
		/// Starts an instant boot session
		/// </summary>
		public ServiceReturn InstantBootStartSession(DTO.HostBase host, DTO.VirtualMachineBase virtualMachine, Vmb.SharedContracts.Data.Jobs.OperationParameters.InstantBootParameters instantBootParameters, out string instantBootSessionId)
		{
			// Out parameters must be assigned on every path, including the catch block. Callers
			// get these defaults when an error is returned.
			instantBootSessionId = String.Empty;
			try
			{
				// Only one session may exist per VM system id within a cluster. A second start
				// request is rejected, not queued.
				if (providerFactory.InstantBootManagerProvider.InstantBootAlreadyActive(virtualMachine.VirtualMachineSystemId, host.ClusterId))
				{
					return RecoveryResponse.Map(ServiceReturnResult.Error,
						new Exception("ALTERR_AGENTSERVICE_568"));
				}

				// The start is asynchronous. OK means the request was accepted, and the outcome
				// arrives later through InstantBootCallReady.
				providerFactory.InstantBootManagerProvider.StartAsync(host, virtualMachine, instantBootParameters);

				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
					new Exception("ALTERR_AGENTSERVICE_461", e));
			}
		}

		/// <summary>
		/// Makes the instant boot live VM
		/// </summary>
		public ServiceReturn InstantBootMakeLiveVm(string instantBootSessionId)
		{
			try
			{
				// This runs asynchronously. Only exceptions raised while queuing the request are
				// reported here.
				providerFactory.InstantBootManagerProvider.MakeLiveAsync(instantBootSessionId);

				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
					new Exception("ALTERR_AGENTSERVICE_463", e));
			}
		}

		/// <summary>
		/// Cancels the instant boot live VM
		/// </summary>
		public ServiceReturn InstantBootDiscardVm(string instantBootSessionId)
		{
			try
			{
				providerFactory.InstantBootManagerProvider.DiscardAsync(instantBootSessionId);

				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
					new Exception("ALTERR_AGENTSERVICE_464", e));
			}
		}

		/// <summary>
		/// Gets a status of an instant boot session
		/// </summary>
		public ServiceReturn InstantBootGetSessionStatus(string instantBootSessionId, out InstantBootStatus instantBootStatus)
		{
			// Initializing is what the caller sees when the lookup throws.
			instantBootStatus = InstantBootStatus.Pending;

			try
			{
				instantBootStatus = providerFactory.InstantBootManagerProvider.InstantBootGetSessionStatus(instantBootSessionId);

				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
					new Exception("ALTERR_AGENTSERVICE_465", e));
			}
		}

		/// <summary>
		/// Gets instant boot data
		/// </summary>
		public ServiceReturn InstantBootGetSessionsStatuses(out Dictionary<string, InstantBootData> instantBootData)
		{
			// On error the caller gets an empty dictionary, never null. On success it gets the
			// provider's own instance.
			instantBootData = new Dictionary<string, InstantBootData>();

			try
			{
				instantBootData = providerFactory.InstantBootManagerProvider.InstantBootGetSessionsData();

				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
					new Exception("ALTERR_AGENTSERVICE_465", e));
			}
		}

		/// <summary>
		/// Ends an instant boot session
		/// </summary>
		public ServiceReturn InstantBootEndSession(string instantBootSessionId)
		{
			try
			{
				providerFactory.InstantBootManagerProvider.EndSessionAsync(instantBootSessionId);

				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
					new Exception("ALTERR_AGENTSERVICE_466", e));
			}
		}

		/// <summary>
		/// Gets whether the session is retryable or not
		/// </summary>
		public ServiceReturn InstantBootIsRetryable(string instantBootSessionId, out bool isRetryable)
		{
			// False is returned whenever the lookup throws, so a failed query reads as not
			// retryable.
			isRetryable = false;

			try
			{
				isRetryable = providerFactory.InstantBootManagerProvider.IsRetryable(instantBootSessionId);

				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
					new Exception("ALTERR_AGENTSERVICE_466", e));
			}
		}

		/// <summary>
		/// Retries an instant boot session
		/// </summary>
		public ServiceReturn InstantBootRetry(string instantBootSessionId)
		{
			try
			{
				providerFactory.InstantBootManagerProvider.Retry(instantBootSessionId);

				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
					new Exception("ALTERR_AGENTSERVICE_466", e));
			}
		}

		#endregion

		#region Instant Boot Callbacks

		/// <summary>
		/// Handles the Instant Boot Call Back
		/// </summary>
		private void InstantBootCallReady(object sender, InstantBootCallReadyEventArgs e)
		{
			try
			{
				// Each event is sent as its own callback argument. It is dropped and logged, never
				// retried, if the queue refuses it.
				InstantBootCallReadySerializable serializable = new InstantBootCallReadySerializable()
				{
					ActiveInstantBootSessionId = e.ActiveInstantBootSessionId,
					ClusterId = e.ClusterId,
					VirtualMachineSystemId = e.VirtualMachineSystemId,
					Success = e.Success,
					ErrorMessage = e.ErrorMessage
				};

				if (!providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
					new CallbackArgument(CallbackArgumentType.InstantBootCallReadyCallback, serializable)
					, true))
				{
					logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to send instant boot call ready to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
				}
			}
			catch (Exception eIgnore)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to send instant boot call ready to the Management Console", eIgnore);
			}
		}


		/// <summary>
		/// Handles the Instant boot status ready call back
		/// </summary>
		private void InstantBootStatusesReady(object sender, InstantBootStatusesReadyEventArgs e)
		{
			try
			{
				InstantBootStatusesReadySerializable serializable = new InstantBootStatusesReadySerializable()
				{
					Data = e.InstantBootData
				};

				if (!providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
					new CallbackArgument(CallbackArgumentType.InstantBootStatusesReadyCallback, serializable)
					, true))
				{
					logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to send instant boot statuses ready to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
				}
			}
			catch (Exception eIgnore)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to send instant boot statuses to the Management Console", eIgnore);
			}
		}
		#endregion

		#region Item Level Restore

		#region Items

		/// <summary>
		/// Lists all the contents of a vhd(x)
		/// </summary>
		/// <param name="sessionToken">A token acquired via a prior call to ReservedSessionEstablish so that stream operations 
		/// are invoked using the same authentication parameters as previously used in order for the 
		/// backup location to be accessible and unlocked.</param>
		/// <param name="connectedHostId">The host which acquired the ReservedSessionEstablish</param>
		/// <param name="restoreFromLocation">Backup location from which we will be restoring (snapshot or storage pool)</param>
		/// <param name="restoreAdditionalInformation">A set of key-value parameters linked to restore information e.g. Exchange restore VHDx needed for item-level restores.</param>
		/// <param name="path">This needs to be specified if the VHD is not in the restoreFromLocation. 
		/// This is for that situation where we need to do a mount -> exchange restore -> unmount.
		/// When we do a mount, we saved the additional parameters (type, etc) for the appliance to call back. 
		/// With item-level restore, we will need to then pass the path of the VHDx to retrieve the contents of the vhd.</param>
		/// <param name="timestamp">timestamp of the restore item</param>
		/// <param name="password">password of the VHD file</param>
		/// <param name="encrypted">whether or not the VHD file is encrypted</param>
		/// <param name="virtualDisks">List of virtual disk for a given backup</param>
		public ServiceReturn ItemLevelRestoreListVirtualDisksV7(string sessionToken,
			string connectedHostId,
			DTO.BackupLocation restoreFromLocation,
			string restoreAdditionalInformation,
			string path,
			DateTime timestamp,
			string password,
			bool encrypted,
			out List<VirtualDiskInfo> virtualDisks,
			DTO.HostType hostType,
			string customerId,
			string clusterId,
			string vmSystemId)
		{
			// The out list is created before the try so it is valid on every return. The remote
			// branch replaces it with the backup agent's list.
			virtualDisks = new List<VirtualDiskInfo>();

			ServiceAuthDetails registeredLocalToken = null;

			try
			{
				// An expired token returns RestoreSessionExpired rather than Error, so callers can
				// tell an expired session from a failed listing.
				if (!VerifySessionToken(sessionToken))
				{
					return RecoveryResponse.Map(ServiceReturnResult.RestoreSessionExpired, new Exception("ALTERR_AGENTSERVICE_307"));
				}

				Guid exchangeRealmId = Vmb.SharedContracts.Data.Jobs.OperationParameters.RestoreAdditionalInformation.Deserialize(restoreAdditionalInformation).RealmId;

				EncryptionKey encryptionKey = null;

				if (encrypted)
				{
					// A whitespace-only password is treated as missing and replaced by the master
					// encryption key. A null password throws here and is returned as a general
					// error.
					if (password.Trim().Equals(string.Empty))
					{
						#region No password provided: check MasterEncryptionKey

						Lannoto.Contracts.Data.Config.MasterEncryptionKey mek;
						if (this.ConfigGetMasterEncryptionKey(out mek).ReturnResult == ServiceReturnResult.Error)
						{
							throw new Exception("ALTERR_AGENTSERVICE_398");
						}

						password = mek.Key;

						#endregion
					}

					// The key depends on the password, the pepper and the iteration count
					// together. Changing any one of them yields a different key.
					encryptionKey = EncryptionKey.Create(EncryptionAlgorithm.AES256, password, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
				}


				// With no connected host the disks are listed locally. Otherwise the request is
				// forwarded to the backup agent on that host, using the caller's path and
				// password.
				if (string.IsNullOrWhiteSpace(connectedHostId))
				{
					// A temporary token is registered only for this local listing and is always
					// removed in the finally block, whatever the outcome.
					var localToken = new ServiceAuthDetails(Guid.NewGuid(), Guid.NewGuid().ToString());

					SblAuthTokenManager.Instance.AddToken(localToken);

					registeredLocalToken = localToken;

					providerFactory.BackupLocationPoolManager.PrepareBackupLocation(restoreFromLocation);

					// The temp folder provider is disposed as soon as the listing finishes, before
					// the result is returned.
					using (var temp = providerFactory.GetIDisposableTempFolderProvider(logProvider))
					{
						virtualDisks.AddRange(
							providerFactory.ItemLevelRestoreProvider
							.ListVirtualDisks(restoreFromLocation,
							exchangeRealmId,
							null,
							customerId,
							clusterId,
							vmSystemId,
							timestamp,
							encryptionKey,
							hostType,
							localToken)
							.Select(vd => new VirtualDiskInfo()
							{
								VirtualDiskPath = vd
							}));
					}
				}
				else
				{
					List<VirtualDiskInfo> backupAgentVirtualDisks = new List<VirtualDiskInfo>();

					ServiceReturn resultX = null;

					IServiceConnectionDetails connection = connectionManager.GetConnectionByHostId(connectedHostId);

					// The delegate assigns resultX. If OpenConnection never runs it, resultX stays
					// null and the check below throws, which is reported as a general error.
					backupAgentProxyHelper.OpenConnection(connection,
											delegate (BackupAgent.Interface.IBackupAgentService svc)
											{
												resultX
													= svc.ItemLevelRestoreListVirtualDisksV7(sessionToken,
													restoreFromLocation,
													restoreAdditionalInformation,
													path,
													timestamp,
													password,
													encrypted,
													out backupAgentVirtualDisks,
													hostType,
													customerId,
													clusterId,
													vmSystemId);
											},
											null,
											ServiceTimeoutType.Infinite);

					if (resultX.ReturnResult != ServiceReturnResult.OK)
					{
						// The remote result code is appended after the "|^|" separator in the
						// message.
						throw new Exception("ALTERR_AGENTSERVICE_375|^|" + resultX.ReturnResult.ToString());
					}

					virtualDisks = backupAgentVirtualDisks;
				}

				return RecoveryResponse.Map(ServiceReturnResult.OK);
			}
			catch (Exception e)
			{
				return RecoveryResponse.Map(ServiceReturnResult.Error,
						   new Exception("ALTERR_AGENTSERVICE_127", e));
			}
			finally
			{
				// Only the local branch creates a token, so only that branch has one to remove. A
				// failure while removing it is logged and does not change the returned result.
				if (null != registeredLocalToken)
				{
					try
					{
						SblAuthTokenManager.Instance.RemoveToken(registeredLocalToken);
					}
					catch (Exception eIgnore)
					{
						logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to remove token", eIgnore);
					}
				}
			}
		}
		#endregion
		#endregion
	}
}
