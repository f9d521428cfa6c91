/*
 * Runs a chain of pre-flight checks before a backup, restore or offsite copy job and gathers what
 * they find as a list of error messages. AllowOperation stores the job, host, VM, backup locations
 * and backup folder in fields under a lock, picks the Hyper-V or VMware environment providers, and
 * then PerformActions builds the list of check delegates for the job's operation type and runs
 * them in order while a temporary folder is open. Each check returns null or an ErrorMessage:
 * warnings are collected and the chain goes on, and the first Error-severity message stops it. The
 * checks share state through fields. CommonCheckVmUnlocked opens the backup history and sets
 * gotBackupData, which later history-based checks need, and the timezone check records a last
 * successful version time that is handed back to the caller. Most checks catch their own
 * exceptions and either log them or turn them into messages, so a failing probe does not end
 * AllowOperation.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Treatment;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Resources;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Lannoto.Providers.ControllersV5.Helpers
{
	/// <summary>
	/// Keeps all per-call inputs in instance fields rather than parameters, so the check methods
	/// read them directly. AllowOperation resets them at the start of each call.
	/// </summary>
	public class AllowedOperationProvider :IAllowedOperationProvider
	{
		private readonly IProviderFactory providerFactory;

		private readonly ILogProvider logProvider;

		/// <summary>
		/// Assigned in AllowOperation only when the host is Hyper-V: a local provider on the
		/// controller, a remote one otherwise.
		/// </summary>
		private IHostEnvironmentProvider hyperVHostEnvironmentProvider;

		/// <summary>
		/// Assigned in AllowOperation only when the host is VMware, together with
		/// vSphereEnvironmentProvider.
		/// </summary>
		private IHostEnvironmentProvider vmwareHostEnvironmentProvider;

		private IVSphereEnvironmentProvider vSphereEnvironmentProvider;

		private Host host;

		private VirtualMachine virtualMachine;

		private Lannoto.Contracts.Data.Jobs.Job job;

		private BackupLocation primaryBackupLocation;

		private BackupLocation secondaryBackupLocation;

		/// <summary>
		/// Folder of this VM's backups, used to open the backup history database and to look for
		/// the file-level restore session marker.
		/// </summary>
		private string vmBackupFolderPath;

		/// <summary>
		/// Created by CommonCheckVmUnlocked. Later checks use it only when gotBackupData is true,
		/// meaning the history was read successfully.
		/// </summary>
		private IBackupHistoryManager backupHistoryManager;

		/// <summary>
		/// Valid only inside the using block in AllowOperation, which disposes it once every check
		/// has run. Checks use its FolderPath as scratch space for database copies.
		/// </summary>
		private IDisposableTemporaryFolderProvider temporaryFolderProvider;

		/// <summary>
		/// Set only when CommonCheckVmUnlocked manages to load backup data. Checks that read
		/// history return null when it is false, so they depend on running after that check.
		/// </summary>
		private bool gotBackupData = false;

		/// <summary>
		/// Filled by BackupCheckTimezoneProblem when the backup job has no explicit version time.
		/// AllowOperation copies it to its out parameter only if no check returned an Error.
		/// </summary>
		private DateTime lastSuccessForTimezone;

		/// <summary>
		/// Rebuilt on every PerformActions call. Its order is the order the checks run in, and that
		/// order matters because an Error stops the chain.
		/// </summary>
		private readonly List<Func<ErrorMessage>> actionsRequired;

		/// <summary>
		/// Stays NotSet unless the host is Hyper-V. Checks compare it with Microsoft_Server_2016 to
		/// choose a different way of finding snapshots and file paths.
		/// </summary>
		private HostOperatingSystemType osType;

		/// <summary>
		/// Chooses local or remote Hyper-V probing, turns some lock and merge problems into Errors
		/// rather than Warnings, and decides whether any checks run at all.
		/// </summary>
		private bool isController;

		/// <summary>
		/// A null log provider is replaced by a BlankLogProvider, so Log and the trace calls never
		/// have to test for null.
		/// </summary>
		public AllowedOperationProvider(IProviderFactory providerFactory, ILogProvider logProvider)
		{
			this.providerFactory = providerFactory;
			ILogProvider blankLogProvider = logProvider;
			if (logProvider == null)
			{
				blankLogProvider = new BlankLogProvider();
			}
			this.logProvider = blankLogProvider;
			isController = false;
			actionsRequired = new List<Func<ErrorMessage>>();
			lastSuccessForTimezone = DateTime.MinValue;
			osType = HostOperatingSystemType.NotSet;
		}

		/// <summary>
		/// Adds nothing when the call is not from the controller, so in that case AllowOperation
		/// returns an empty message list. Operation types not listed here, such as Export or
		/// ManualOffsiteBackupJob, also get no checks.
		/// </summary>
		private void PopulateActions()
		{
			if (!isController)
			{
				return;
			}
			var operationType = job.JobType.OperationType;
			switch (operationType)
			{
				// Licensing runs first so an unlicensed job stops before the host is probed.
				// CommonCheckVmUnlocked must come before the history-based checks (start from
				// scratch, timezone) because it loads the backup data they need.
				case JobOperationType.BackupJob:
				{
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckLicensing));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckHostConnected));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckVmUnlocked));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckFirstBackupFreeSpaceWarning));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckStartFromScratchStatus));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckAutomountStatus));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckGuestHasNotMigratedHost));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckVhdExcludeWithSnapshotStatus));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckSystemRestoreStatus));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckTimezoneProblem));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckSnapshotMergeStatus));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckIncrementalBackupFlagStatus));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckMinimumVirtualDisks));
					actionsRequired.Add(new Func<ErrorMessage>(BackupFileExistStatus));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckMissingIsoFiles));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckPassthroughDiskStatus));
					actionsRequired.Add(new Func<ErrorMessage>(BackupCheckMixedCsvNonCsvFilesStatus));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckVmCompatibility));
					break;
				}
				case JobOperationType.RestoreJob:
				{
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckLicensing));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckHostConnected));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckVmUnlocked));
					actionsRequired.Add(new Func<ErrorMessage>(RestoreCheckMappedDrive));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckVmCompatibility));
					break;
				}
				// Offsite copies are not checked for host connection, but CommonCheckVmUnlocked
				// still runs first so that OffsiteBackupPrimaryFileExistStatus has backup history
				// to read.
				case JobOperationType.OffsiteCopyJob:
				{
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckLicensing));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckVmUnlocked));
					actionsRequired.Add(new Func<ErrorMessage>(OffsiteCheckServerAvailable));
					actionsRequired.Add(new Func<ErrorMessage>(OffsiteCheckEcHash));
					actionsRequired.Add(new Func<ErrorMessage>(OffsiteCheckStartFromScratchStatus));
					actionsRequired.Add(new Func<ErrorMessage>(OffsiteBackupPrimaryFileExistStatus));
					break;
				}
				case JobOperationType.CopyBackupJob:
				{
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckLicensing));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckVmUnlocked));
					actionsRequired.Add(new Func<ErrorMessage>(OffsiteBackupPrimaryFileExistStatus));
					break;
				}
				// CommonCheckVmUnlocked is not added here, so gotBackupData stays false. The
				// offsite restore branch of CommonCheckVmCompatibility asks the backup server
				// instead of reading local history.
				case JobOperationType.OffsiteRestoreJob:
				{
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckLicensing));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckHostConnected));
					actionsRequired.Add(new Func<ErrorMessage>(RestoreCheckMappedDrive));
					actionsRequired.Add(new Func<ErrorMessage>(OffsiteCheckServerAvailable));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckVmCompatibility));
					break;
				}
				case JobOperationType.ManualOffsiteRestoreJob:
				{
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckLicensing));
					actionsRequired.Add(new Func<ErrorMessage>(CommonCheckVmUnlocked));
					break;
				}
			}
		}

		/// <summary>
		/// Returns true only for a non-null message of Error severity, which tells the caller to
		/// stop. A Warning or any other severity is still added to the list but lets the chain go
		/// on, and a null adds nothing.
		/// </summary>
		private bool CheckErrorMessage(ErrorMessage errorMessage, List<ErrorMessage> errorMessageList)
		{
			if (errorMessage != null)
			{
				errorMessageList.Add(errorMessage);
				if (errorMessage.Severity == ErrorMessageSeverity.Error)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns true as soon as one check yields an Error. The messages found so far, including
		/// any earlier warnings, are in errorMessageList either way.
		/// </summary>
		private bool PerformActions(List<ErrorMessage> errorMessageList)
		{
			// The list field is cleared first, so each AllowOperation call on the same instance
			// runs only the checks for its own job.
			actionsRequired.Clear();
			PopulateActions();
			foreach (Func<ErrorMessage> func in actionsRequired)
			{
				// Each delegate reads the shared fields set by AllowOperation and by earlier
				// checks, for example gotBackupData and backupHistoryManager.
				ErrorMessage errorMessage = func();
				if (CheckErrorMessage(errorMessage, errorMessageList))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Entry point: fills errorMessageList with every warning and at most one Error. The out
		/// time is MinValue unless all checks pass without an Error. A null pHost skips the choice
		/// of provider, so checks that reach host fields then fail inside their own try blocks.
		/// </summary>
		public void AllowOperation(bool controller, Contracts.Data.Jobs.Job pJob, Host pHost, VirtualMachine pVirtualMachine, BackupLocation pPrimaryBackupLocation, BackupLocation pSecondaryBackupLocation, string pVmBackupFolderPath, out List<ErrorMessage> errorMessageList, out DateTime lastSuccessForTimezone)
		{
			// The checks share instance fields, so the lock stops two calls on the same instance
			// from interleaving their job, host and backup data state.
			lock (this)
			{
				isController = controller;
				job = pJob;
				host = pHost;
				virtualMachine = pVirtualMachine;
				primaryBackupLocation = pPrimaryBackupLocation;
				secondaryBackupLocation = pSecondaryBackupLocation;
				vmBackupFolderPath = pVmBackupFolderPath;
				// Resets the state left by the previous call, so stale backup data or an old OS
				// type cannot leak into this job's checks.
				osType = HostOperatingSystemType.NotSet;
				gotBackupData = false;
				this.lastSuccessForTimezone = DateTime.MinValue;
				// Out parameters must be assigned before any return. MinValue is the result on the
				// early-return and exception paths.
				lastSuccessForTimezone = DateTime.MinValue;
				errorMessageList = new List<ErrorMessage>();
				try
				{
					if (pHost != null)
					{
						switch (pHost.HostType)
						{
						case HostType.HyperV:
						{
							// On the controller the host is probed as the local machine. Otherwise
							// a remote provider is built with this instance's log provider.
							if (isController)
							{
								hyperVHostEnvironmentProvider = providerFactory.GetHyperVLocalHostEnvironmentProvider();
							}
							else
							{
								hyperVHostEnvironmentProvider = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider);
							}
							// The OS type is only worked out for Hyper-V hosts. For VMware hosts,
							// osType stays NotSet. The Server 2016 branches in later checks
							// depend on this value.
							osType = hyperVHostEnvironmentProvider.GetOperatingSystem(host);
							break;
						}
						case HostType.Vmware:
						{
							// VMware checks use both the host environment provider and the vSphere
							// provider, which gives hardware and host versions.
							vmwareHostEnvironmentProvider = providerFactory.GetVmwareHostEnvironmentProvider(logProvider);
							vSphereEnvironmentProvider = providerFactory.VSphereEnvironmentProvider;
							break;
						}
						}
					}
					// The temporary folder exists only while the checks run and is disposed after
					// them, including on the early return just below.
					using (temporaryFolderProvider =  providerFactory.GetIDisposableTempFolderProvider(logProvider, "", ""))
					{
						if (PerformActions(errorMessageList))
						{
							Log(MethodBase.GetCurrentMethod().Name, "Finished checks with issues", null);
							// On an Error the out time stays MinValue, so the caller never gets a
							// timezone value from a rejected job.
							return;
						}
						else
						{
							Log(MethodBase.GetCurrentMethod().Name, "Finished checks with no issues", null);
						}
					}
					// Reached only when no check returned an Error, so the value
					// BackupCheckTimezoneProblem may have stored is published to the caller.
					lastSuccessForTimezone = this.lastSuccessForTimezone;
				}
				catch (Exception ex)
				{
					// Any exception outside the checks' own handlers, such as a provider lookup
					// failure, is wrapped under ALTERR_ALLOWED_001 and reported as an Error with
					// host and VM identity. The host fields become "null" when no host was given.
					ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_001", ex), pJob.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
					errorMessage.HostGuid = pHost != null ? pHost.ID : "null";
					errorMessage.HostName = pHost != null ? pHost.HostName : "null";
					errorMessage.VmGuid = job.VirtualMachineSystemId;
					errorMessage.VmName = job.VmName;
					errorMessage.Severity = ErrorMessageSeverity.Error;
					errorMessageList.Add(errorMessage);
				}
			}
		}

		/// <summary>
		/// Applies only to VMware jobs and returns null for other host types. Errors from the
		/// compatibility rules are built in the inner try blocks; exceptions raised outside them
		/// reach the outer catch, which only logs, so the check then returns null.
		/// </summary>
		private ErrorMessage CommonCheckVmCompatibility()
		{
			ErrorMessage errorMessage = null;
			try
			{
				var hostType = job.HostType;
				if (hostType == HostType.Vmware)
				{
					var operationType = job.JobType.OperationType;
					switch (operationType)
					{
						case JobOperationType.BackupJob:
						{
							if (job.PreloadedConfig != null && job.PreloadedConfig is Contracts.Data.Jobs.PreloadedConfig.BackupPreloadedConfig)
							{
								Contracts.Data.Jobs.PreloadedConfig.BackupPreloadedConfig preloadedConfig = job.PreloadedConfig as Contracts.Data.Jobs.PreloadedConfig.BackupPreloadedConfig;
								// The VM hardware version string is split on '-' and the second
								// part is parsed as a short. A string with no '-' makes the index
								// fail, and the outer catch only logs that.
								short hardwareVersion = Convert.ToInt16(vSphereEnvironmentProvider.GetVirtualMachineHardwareVersion(preloadedConfig.HostMachine, preloadedConfig.VirtualMachine).Split(new char[] { '-' })[1]);
								try
								{
									// Hardware version 4 is thrown and caught straight away, so
									// the inner catch turns it into an ALTERR_ALLOWED_016 Error
									// message.
									if (hardwareVersion == 4)
									{
										throw new Exception("ALTERR_ALLOWED_016");
									}
								}
								catch (Exception exception)
								{
									errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exception, job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
									errorMessage.Severity = ErrorMessageSeverity.Error;
								}
							}
							break;
						}
						case JobOperationType.RestoreJob:
						{
							// The restore branch reads the history entry of the chosen version, so
							// it does nothing unless CommonCheckVmUnlocked loaded the backup data
							// earlier in the chain.
							if (!gotBackupData)
							{
								return null;
							}
							RestoreParameters operationParameters = (RestoreParameters)job.OperationParameters;
							BackupHistory historyEntry = backupHistoryManager.GetHistoryEntry(operationParameters.VersionTime, TimestampType.ControllerLocal, false);
							string hostVersion = vSphereEnvironmentProvider.GetHostVersion(operationParameters.RestoreToHost);
							HostOperatingSystemType operatingSystem = vmwareHostEnvironmentProvider.GetOperatingSystem(operationParameters.RestoreToHost);
							string virtualMachineHardwareVersion = historyEntry.VirtualMachineHardwareVersion;
							// These empty-value throws are outside the inner try, so they reach
							// the outer catch, which logs them and returns null instead of an
							// error message.
							if (string.IsNullOrEmpty(hostVersion))
							{
								throw new Exception("ALTERR_ALLOWED_019");
							}
							if (string.IsNullOrEmpty(virtualMachineHardwareVersion))
							{
								throw new Exception("ALTERR_ALLOWED_020");
							}
							bool compatible = IsVirtualMachineCompatibleWithHost(operationParameters.RestoreToHost.HostType, hostVersion, virtualMachineHardwareVersion);
							try
							{
								// Relies on the enum order of HostOperatingSystemType: if the
								// backup was taken on a host at or above
								// MinimumOperatingSystemVmCompatibility, a target host whose value
								// is lower is rejected. This test runs before the hardware-version
								// test, so it decides which message is used when both fail.
								if (historyEntry.HostOperatingSystem >= HostOperatingSystemType.MinimumOperatingSystemVmCompatibility && operatingSystem < historyEntry.HostOperatingSystem)
								{
									throw new Exception("ALTERR_ALLOWED_023|^|" + hostVersion);
								}
								if (!compatible)
								{
									throw new Exception(string.Concat("ALTERR_ALLOWED_017|^|", virtualMachineHardwareVersion, "|^|", hostVersion));
								}
							}
							catch (Exception exception)
							{
								errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exception, job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
								errorMessage.Severity = ErrorMessageSeverity.Error;
							}
							break;
						}
						case JobOperationType.OffsiteRestoreJob:
						{
							OffsiteRestoreParameters operationParameter = (OffsiteRestoreParameters)job.OperationParameters;
							ServerBackupLocation restoreFromLocation = (ServerBackupLocation)operationParameter.RestoreFromLocation;
							// A Host and a VirtualMachine are rebuilt from the job's own fields
							// because the offsite restore details are asked of the backup server
							// by these identities, not by the live objects in the fields.
							Host host = new Host()
							{
								ID = job.HostId,
								HostName = job.HostName,
								HostLabel = job.HostLabel,
								HostType = job.HostType,
								ClusterId = job.ClusterId
							};
							VirtualMachine virtualMachine = new VirtualMachine()
							{
								ID = job.VirtualMachineDbId,
								VirtualMachineSystemId = job.VirtualMachineSystemId
							};
							VirtualMachineRestoreDetails virtualMachineRestoreDetail = providerFactory.BackupServerProvider.GetVirtualMachineRestoreDetails(restoreFromLocation, host, virtualMachine, operationParameter.VersionTime, TimestampType.ControllerLocal);
							// No restore details from the server means no comparison is made, and
							// the check returns null.
							if (virtualMachineRestoreDetail != null)
							{
								string hostVersion = vSphereEnvironmentProvider.GetHostVersion(operationParameter.RestoreToHost);
								HostOperatingSystemType hostOperatingSystemType = vmwareHostEnvironmentProvider.GetOperatingSystem(operationParameter.RestoreToHost);
								string virtualMachineHardwareVersion = virtualMachineRestoreDetail.VirtualMachineHardwareVersion;
								if (string.IsNullOrEmpty(hostVersion))
								{
									throw new Exception("ALTERR_ALLOWED_021");
								}
								if (string.IsNullOrEmpty(virtualMachineHardwareVersion))
								{
									throw new Exception("ALTERR_ALLOWED_022");
								}
								bool compatible = IsVirtualMachineCompatibleWithHost(operationParameter.RestoreToHost.HostType, hostVersion, virtualMachineHardwareVersion);
								try
								{
									if (virtualMachineRestoreDetail.HostOperatingSystem >= HostOperatingSystemType.MinimumOperatingSystemVmCompatibility && hostOperatingSystemType < virtualMachineRestoreDetail.HostOperatingSystem)
									{
										throw new Exception("ALTERR_ALLOWED_024|^|" + hostVersion);
									}
									if (!compatible)
									{
										throw new Exception(string.Concat("ALTERR_ALLOWED_018|^|", virtualMachineHardwareVersion, "|^|", hostVersion));
									}
								}
								catch (Exception exception)
								{
									errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exception, job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
									errorMessage.Severity = ErrorMessageSeverity.Error;
								}
							}
							break;
						}
					}
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		/// <summary>
		/// Only backup jobs with a BackupPreloadedConfig and offsite copy jobs with an
		/// OffsiteCopyPreloadedConfig are checked. Every other operation type, and these types
		/// without the expected config, return null.
		/// </summary>
		private ErrorMessage CommonCheckLicensing()
		{
			ErrorMessage errorMessage = null;
			try
			{
				JobOperationType operationType = job.JobType.OperationType;
				if (operationType != JobOperationType.BackupJob)
				{
					if (operationType == JobOperationType.OffsiteCopyJob)
					{
						if (job.PreloadedConfig != null && job.PreloadedConfig is Contracts.Data.Jobs.PreloadedConfig.OffsiteCopyPreloadedConfig)
						{
							LicenseDetails licenseDetails = (job.PreloadedConfig as Contracts.Data.Jobs.PreloadedConfig.OffsiteCopyPreloadedConfig).LicenseDetails;
							try
							{
								VerifyLicenseKey(licenseDetails);
								if (!licenseDetails.AllowOffsiteCopies)
								{
									throw new Exception("ALTERR_ALLOWED_LICENSING_806");
								}
								// Cloud backup is checked only when the secondary location is a
								// CloudBackupLocation, so copies to other secondary locations need
								// only the offsite copy right.
								if (secondaryBackupLocation is CloudBackupLocation && !licenseDetails.AllowCloudBackup)
								{
									throw new Exception("ALTERR_ALLOWED_LICENSING_809");
								}
							}
							catch (Exception exception)
							{
								errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exception, job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
								errorMessage.Severity = ErrorMessageSeverity.Error;
							}
						}
					}
				}
				else if (job.PreloadedConfig != null && job.PreloadedConfig is Contracts.Data.Jobs.PreloadedConfig.BackupPreloadedConfig)
				{
					Contracts.Data.Jobs.PreloadedConfig.BackupPreloadedConfig preloadedConfig = job.PreloadedConfig as Contracts.Data.Jobs.PreloadedConfig.BackupPreloadedConfig;
					LicenseDetails licenseDetail = preloadedConfig.LicenseDetails;
					try
					{
						VerifyLicenseKey(licenseDetail);
						// Encryption must be allowed by the license only when the VM's backup
						// settings ask for it.
						if (!licenseDetail.AllowEncryption && preloadedConfig.VirtualMachine.BackupSettings.UseEncryption)
						{
							throw new Exception("ALTERR_ALLOWED_LICENSING_804");
						}
						// Exceptions in this block, whether from the cluster lookup, an
						// unsupported host type or the cluster test itself, are traced as a
						// warning and are not returned as a message.
						try
						{
							HostCluster cluster;
							switch (preloadedConfig.HostMachine.HostType)
							{
								case HostType.HyperV:
								{
									cluster = hyperVHostEnvironmentProvider.GetCluster(preloadedConfig.HostMachine);
									break;
								}
								case HostType.Vmware:
								{
									cluster = vmwareHostEnvironmentProvider.GetCluster(preloadedConfig.HostMachine);
									break;
								}
								default:
								{
									throw new NotSupportedException();
								}
							}
							// A null cluster or a cluster of type NOT_CLUSTER passes whatever the
							// license says.
							if (!licenseDetail.AllowClusterSupport && cluster != null && cluster.ClusterType != Contracts.Data.HostManagement.ClusterType.NOT_CLUSTER)
							{
								throw new Exception("ALTERR_ALLOWED_LICENSING_805");
							}
						}
						catch (Exception exception)
						{
							this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Cannot check whether cluster support is allowed", exception);
						}
					}
					catch (Exception exception)
					{
						errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exception, job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
						errorMessage.Severity = ErrorMessageSeverity.Error;
					}
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		/// <summary>
		/// Throws an exception whose message is a licensing code; the callers turn it into an Error
		/// message. A trial key is judged only by its start date, and any other edition by its
		/// Verified and Deactivated flags.
		/// </summary>
		private void VerifyLicenseKey(LicenseDetails license)
		{
			if (license == null)
			{
				throw new Exception("ALTERR_ALLOWED_LICENSING_800");
			}
			if (license.Edition == LicenseKeyEdition.Trial)
			{
				if (!license.TrialStartDate.HasValue)
				{
					throw new Exception("ALTERR_ALLOWED_LICENSING_801");
				}
				// A trial is valid from one day before its start date up to 31 days after it. For
				// example, a start 31 days ago gives TotalDays 31 and fails; a start 30.5 days ago
				// passes; a start 2 days in the future gives -2 + 1 = -1 and fails; a start 0.5
				// days ahead gives 0.5 and passes.
				if (DateTime.Now.Subtract(license.TrialStartDate.Value).TotalDays >= 31 || DateTime.Now.Subtract(license.TrialStartDate.Value).TotalDays + 1 < 0)
				{
					throw new Exception("ALTERR_ALLOWED_LICENSING_802");
				}
			}
			else
			{
				// A null Verified counts the same as false.
				if (!license.Verified.HasValue || !license.Verified.Value)
				{
					throw new Exception("ALTERR_ALLOWED_LICENSING_803");
				}
				// Both deactivated cases add the host name to the message, so the host field must
				// be set; if it is null the calling check's catch handles the exception.
				if (license.Deactivated && !license.DeactivationDate.HasValue)
				{
					throw new Exception("ALTERR_ALLOWED_LICENSING_807|^|" + host.HostName);
				}
				if (license.Deactivated && license.DeactivationDate.HasValue)
				{
					throw new Exception("ALTERR_ALLOWED_LICENSING_808|^|" + host.HostName);
				}
			}
		}

		/// <summary>
		/// Opens the backup history for the VM folder and sorts it into four states: locked with an
		/// active lock file, stale lock, no history, or unlocked history. Only the last state loads
		/// backup data and sets gotBackupData, which later checks need.
		/// </summary>
		private ErrorMessage CommonCheckVmUnlocked()
		{
			ErrorMessage errorMessage = null;
			try
			{
				// The manager works on copies inside the temporary folder, so this check must run
				// while the using block in AllowOperation is open.
				backupHistoryManager = providerFactory.GetIBackupHistoryManagerInstance(vmBackupFolderPath, temporaryFolderProvider.FolderPath, providerFactory.BackupPathProvider.BackupDataDbFileName, logProvider);
				Log(MethodBase.GetCurrentMethod().Name, "Getting backup data from backup history", null);
				if (backupHistoryManager.OriginalLockedDatabaseExists && backupHistoryManager.IsLockFileActive)
				{
					Log(MethodBase.GetCurrentMethod().Name, "Database is locked!", null);
					// Whether a file-level restore session marker exists is only logged here. The
					// result is ALTERR_ALLOWED_004 in both cases.
					bool flrSessionRunning = FileOp.Exists(Paths.Combine(vmBackupFolderPath, Strings.FileAndFolderNames.FileLevelRestoreSession));
					Log(MethodBase.GetCurrentMethod().Name, string.Format("Locked database exists. FLR session is {0}", (flrSessionRunning ? "running" : "not nunning")), null);
					errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_004"), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
					// On the controller a locked database stops the chain. Elsewhere it is only a
					// warning.
					errorMessage.Severity = (isController ? ErrorMessageSeverity.Error : ErrorMessageSeverity.Warning);
					return errorMessage;
				}
				else if (backupHistoryManager.OriginalLockedDatabaseExists)
				{
					// A stale lock is left for GetBackupData to clear later. gotBackupData stays
					// false, so history-based checks in this run skip themselves.
					Log(MethodBase.GetCurrentMethod().Name, "Lock is stale - the GetBackupData will Unlock it automatically", null);
				}
				else if (!backupHistoryManager.OriginalUnlockedDatabaseExists)
				{
					// No history database means there is nothing to lock or read, as for a first
					// backup, so the check passes with gotBackupData false.
					Log(MethodBase.GetCurrentMethod().Name, "Backup history does not exist - could be first backup", null);
				}
				else
				{
					ErrorMessage backupDataError = null;
					try
					{
						try
						{
							// Loads the history; the true argument is passed as the manager
							// defines it. The data is unlocked in the finally block whenever the
							// load succeeded.
							backupHistoryManager.GetBackupData(true);
							gotBackupData = true;
							Log(MethodBase.GetCurrentMethod().Name, "Got backup history", null);
						}
						catch (Exception exception)
						{
							Log(MethodBase.GetCurrentMethod().Name, "Database is locked!", null);
							backupDataError = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_604", exception), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
							backupDataError.Severity = (isController ? ErrorMessageSeverity.Error : ErrorMessageSeverity.Warning);
						}
					}
					finally
					{
						// gotBackupData stays true even if unlocking fails, so later checks still
						// read the loaded history while this check reports ALTERR_ALLOWED_605.
						if (gotBackupData)
						{
							try
							{
								backupHistoryManager.UnlockBackupData();
							}
							catch (Exception unlockException)
							{
								if (backupDataError == null)
								{
									Log(MethodBase.GetCurrentMethod().Name, "Cannot set backup history", unlockException);
									Log(MethodBase.GetCurrentMethod().Name, "Database is locked!", null);
									backupDataError = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_605", unlockException), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
									backupDataError.Severity = (isController ? ErrorMessageSeverity.Error : ErrorMessageSeverity.Warning);
								}
							}
						}
					}
					if (backupDataError != null)
					{
						return backupDataError;
					}
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		/// <summary>
		/// Probes the host with the provider for its type and builds an Error when the connections
		/// the host needs are down. Unsupported host types throw, which is only logged, so they
		/// pass.
		/// </summary>
		private ErrorMessage CommonCheckHostConnected()
		{
			ErrorMessage errorMessage = null;
			FailedHostConnectionReason failedReason;
			string failureMessage;
			bool connectionOk;
			bool agentConnectionOk;
			try
			{
				switch (host.HostType)
				{
					case HostType.HyperV:
					{
						hyperVHostEnvironmentProvider.TestHostConnection(host, ConnectionsToTest.AllowHostProbingHostAndManagement, out  connectionOk, out  agentConnectionOk, out  failedReason, out  failureMessage);
						break;
					}
					case HostType.Vmware:
					{
						// A VMware host reached through a management server is tested with the
						// virtual-container-only probing mode; a direct host uses the full probing
						// mode.
						if (!host.UseManagementServerConnection)
						{
							vmwareHostEnvironmentProvider.TestHostConnection(host, ConnectionsToTest.AllowHostProbingHostAndManagement, out  connectionOk, out  agentConnectionOk, out  failedReason, out  failureMessage);
							break;
						}
						else
						{
							vmwareHostEnvironmentProvider.TestHostConnection(host, ConnectionsToTest.AllowHostProbingForVirtualContainerOnlyManagement, out  connectionOk, out  agentConnectionOk, out  failedReason, out  failureMessage);
							break;
						}
					}
					default:
					{
						throw new NotSupportedException();
					}
				}
				// An agent service in an invalid state on VMware gets its own ALTERR_ALLOWED_025
				// message, tested before the general connection failure.
				if (host.HostType == HostType.Vmware && !agentConnectionOk && failedReason == FailedHostConnectionReason.AgentServiceInvalidState)
				{
					errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_025|^|" + host.HostName), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
					errorMessage.Severity = ErrorMessageSeverity.Error;
				}
				else
				{
					// Which failures count depends on the host. Hyper-V needs only connectionOk.
					// VMware through a management server needs both connections, so connectionOk
					// true and agentConnectionOk false fails. VMware direct needs only the agent,
					// so connectionOk false with agentConnectionOk true passes.
					if (host.HostType == HostType.HyperV && !connectionOk || host.HostType == HostType.Vmware && host.UseManagementServerConnection && (!connectionOk || !agentConnectionOk) || host.HostType == HostType.Vmware && !host.UseManagementServerConnection && !agentConnectionOk)
					{
						errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_006|^|" + host.HostName), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
						errorMessage.Severity = ErrorMessageSeverity.Error;
					}
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		/// <summary>
		/// Runs its body only when isController is false, and only a free-space exception from the
		/// backup provider becomes a message, a Warning under ALTERR_ALLOWED_206. Other failures
		/// are only logged.
		/// </summary>
		private ErrorMessage BackupCheckFirstBackupFreeSpaceWarning()
		{
			ErrorMessage errorMessage = null;
			if (isController)
			{
				return null;
			}
			try
			{
				TreatmentType treatmentType;
				// The treatment follows the two backup settings: no compression and no encryption
				// gives CopyOnlyNoTreatment, encryption alone Encrypt, compression alone Compress,
				// and both CompressAndEncrypt.
				if (!virtualMachine.BackupSettings.UseCompression)
				{
					treatmentType = (!virtualMachine.BackupSettings.UseEncryption ? TreatmentType.CopyOnlyNoTreatment : TreatmentType.Encrypt);
				}
				else
				{
					treatmentType = (!virtualMachine.BackupSettings.UseEncryption ? TreatmentType.Compress : TreatmentType.CompressAndEncrypt);
				}
				IBackupProvider backupProviderV5 = providerFactory.GetIBackupProviderV5(host, virtualMachine, primaryBackupLocation, logProvider, null);
				BackupParameters backupParameter = job.OperationParameters as BackupParameters;
				if (backupParameter == null)
				{
					throw new ArgumentNullException();
				}
				// Passthrough disks are left out of the space estimate; only the remaining source
				// paths are passed to CheckFreeSpace.
				List<string> sourcePaths = (
					from backupSourceFile in backupParameter.BackupSourceFiles
					where !SourceFileTypes.IsPassthroughDisk(backupSourceFile.SourcePath)
					select backupSourceFile.SourcePath).ToList<string>();
				try
				{
					backupProviderV5.CheckFreeSpace(sourcePaths, treatmentType);
				}
				catch (Exception exception)
				{
					// Any exception whose message does not start with the provider's free-space
					// code is rethrown to the outer catch, where it is only logged.
					if (!exception.Message.StartsWith("ALTERR_BACKUPPROVIDER_112"))
					{
						throw;
					}
					errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_206", exception), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
					errorMessage.Severity = ErrorMessageSeverity.Warning;
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		private ErrorMessage BackupCheckSystemRestoreStatus()
		{
			return null;
		}

		private ErrorMessage BackupCheckStartFromScratchStatus()
		{
			ErrorMessage errorMessage = null;
			if (!gotBackupData)
			{
				return null;
			}
			try
			{
			}
			catch (Exception exception)
			{
				errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_102|^|" + MethodBase.GetCurrentMethod().Name, exception), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
				errorMessage.Severity = ErrorMessageSeverity.Error;
			}
			return errorMessage;
		}

		/// <summary>
		/// Rejects a backup whose version or operation time is not later than the latest successful
		/// backup in history, which guards against clock or timezone jumps. It needs gotBackupData,
		/// and exceptions become an ALTERR_ALLOWED_103 Error.
		/// </summary>
		private ErrorMessage BackupCheckTimezoneProblem()
		{
			ErrorMessage errorMessage = null;
			if (!gotBackupData)
			{
				return null;
			}
			try
			{
				// Only the single latest successful entry is read. Null means the history has no
				// successful backup, and then no time comparison is made.
				BackupHistory backupHistory = backupHistoryManager.GetLatestHistoryEntries(1, Contracts.Data.Controllers.BaseResult.Successful, true).FirstOrDefault<BackupHistory>();
				DateTime? versionTime = null;
				DateTime operationTime = DateTime.MinValue;
				if (job.JobType.OperationType == JobOperationType.BackupJob)
				{
					BackupParameters operationParameters = job.OperationParameters as BackupParameters;
					if (operationParameters == null)
					{
						throw new ArgumentNullException();
					}
					// An explicit version time is compared below. Without one, the latest
					// successful version time is remembered for the caller instead.
					if (operationParameters.VersionTime != DateTime.MinValue)
					{
						versionTime = new DateTime?(operationParameters.VersionTime);
					}
					else if (backupHistory != null)
					{
						lastSuccessForTimezone = backupHistory.VersionTimestamp;
					}
					operationTime = job.OperationTime;
				}
				if (backupHistory != null && versionTime.HasValue)
				{
					// Equal times fail as well: a requested version at exactly the last version
					// timestamp is rejected, and the message carries that timestamp in invariant
					// yyyy-MM-dd HH:mm:ss form.
					if (backupHistory.VersionTimestamp.CompareTo(versionTime) >= 0)
					{
						errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_205|^|" + backupHistory.VersionTimestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
						errorMessage.Severity = ErrorMessageSeverity.Error;
						return errorMessage;
					}
				}
				if (backupHistory != null)
				{
					// For example, a last successful operation at 10:00 and a job operation time
					// of 09:00, or also 10:00, give an Error. The later comparison runs even when
					// the version time was not set.
					if (backupHistory.OperationTimestamp.CompareTo(operationTime) >= 0)
					{
						errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_205|^|" + backupHistory.OperationTimestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
						errorMessage.Severity = ErrorMessageSeverity.Error;
						return errorMessage;
					}
				}
				else
				{
					Log(MethodBase.GetCurrentMethod().Name, "Backup history is empty", null);
				}
			}
			catch (Exception exception)
			{
				errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_103|^|" + MethodBase.GetCurrentMethod().Name, exception), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
				errorMessage.Severity = ErrorMessageSeverity.Error;
			}
			return errorMessage;
		}

		/// <summary>
		/// Applies to Hyper-V only. An automount status of OnlineAll is just logged; only a failure
		/// to read the status becomes an ALTERR_ALLOWED_008 Error.
		/// </summary>
		private ErrorMessage BackupCheckAutomountStatus()
		{
			ErrorMessage errorMessage = null;
			try
			{
				HostType hostType = host.HostType;
				if (hostType == HostType.HyperV)
				{
					try
					{
						if (hyperVHostEnvironmentProvider.CheckAutomountStatus(host) == AutomountStatus.OnlineAll)
						{
							Log(MethodBase.GetCurrentMethod().Name, "AUTOMOUNT FOUND ON", null);
						}
					}
					catch (Exception exception)
					{
						errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_008", exception), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
						errorMessage.Severity = ErrorMessageSeverity.Error;
					}
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		/// <summary>
		/// On Hyper-V, blocks the calling thread while the provider reports that the VM's snapshots
		/// are merging, checking again every 10 seconds. Other host types pass straight away.
		/// </summary>
		private ErrorMessage BackupCheckSnapshotMergeStatus()
		{
			ErrorMessage errorMessage = null;
			try
			{
				HostType hostType = host.HostType;
				if (hostType == HostType.HyperV)
				{
					int retriesLeft = 72;
					while (hyperVHostEnvironmentProvider.CheckSnapshotMergeStatus(host, virtualMachine))
					{
						Log(MethodBase.GetCurrentMethod().Name, "Found machine " + virtualMachine.VirtualMachineName + " merging! Waiting...", null);
						Thread.Sleep(10000);
						// The post-decrement compares the old value: the counts 72, 71 and so on
						// down to 0 pass the test, and a timeout is only reported after 73 sleeps,
						// about 730 seconds. A timeout is an Error on the controller and a Warning
						// elsewhere.
						if (retriesLeft-- < 1)
						{
							Log(MethodBase.GetCurrentMethod().Name, "Merge wait timeout...", null);
							errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_208"), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
							errorMessage.Severity = (isController ? ErrorMessageSeverity.Error : ErrorMessageSeverity.Warning);
							break;
						}
					}
				}
			}
			catch (Exception exception)
			{
				errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_104|^|" + MethodBase.GetCurrentMethod().Name, exception), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
				errorMessage.Severity = ErrorMessageSeverity.Error;
			}
			return errorMessage;
		}

		/// <summary>
		/// Reports an Error when incremental backup is enabled for a Hyper-V VM. The OS test reads
		/// the version of the machine running this code, not the host.
		/// </summary>
		private ErrorMessage BackupCheckIncrementalBackupFlagStatus()
		{
			ErrorMessage errorMessage = null;
			try
			{
				// Versions 6.2 and up go on to the check. For example, 6.1 has Minor below 2 and
				// Major below 10, so it is skipped; 10.0 has Minor 0 but Major 10, so it is
				// checked; 6.3 passes the first test outright.
				if (Environment.OSVersion.Version.Major < 6 || Environment.OSVersion.Version.Minor < 2)
				{
					if (Environment.OSVersion.Version.Major < 10)
					{
						Log(MethodBase.GetCurrentMethod().Name, "This is NOT Server 2012 or newer, skip...", null);
						return null;
					}
				}
				HostType hostType = host.HostType;
				if (hostType == HostType.HyperV && hyperVHostEnvironmentProvider.IsIncrementalBackupEnabled(host, virtualMachine))
				{
					errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_009"), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
					errorMessage.Severity = ErrorMessageSeverity.Error;
				}
			}
			catch (Exception exception)
			{
				errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_105|^|" + MethodBase.GetCurrentMethod().Name, exception), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
				errorMessage.Severity = ErrorMessageSeverity.Error;
			}
			return errorMessage;
		}

		/// <summary>
		/// On Hyper-V, with a local OS major version of 10 or more, reports an Error when the VM's
		/// system id is not among the VMs the local host provider lists for this host.
		/// </summary>
		private ErrorMessage BackupCheckGuestHasNotMigratedHost()
		{
			ErrorMessage errorMessage = null;
			try
			{
				if (Environment.OSVersion.Version.Major < 10)
				{
					Log(MethodBase.GetCurrentMethod().Name, "This is NOT Server 2016 or newer, skip Migrated host...", null);
					return null;
				}
				HostType hostType = host.HostType;
				// Always uses the local Hyper-V provider from the factory, not the
				// hyperVHostEnvironmentProvider field.
				if (hostType == HostType.HyperV && !this.providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualMachines(host).Any<VirtualMachine>((VirtualMachine vmOnHost) => vmOnHost.VirtualMachineSystemId.Equals(this.virtualMachine.VirtualMachineSystemId)))
				{
					errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_026|^|" + host.HostName), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
					errorMessage.Severity = ErrorMessageSeverity.Error;
				}
			}
			catch (Exception exception)
			{
				errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_108|^|" + MethodBase.GetCurrentMethod().Name, exception), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
				errorMessage.Severity = ErrorMessageSeverity.Error;
			}
			return errorMessage;
		}

		/// <summary>
		/// Refuses backups that exclude virtual disks while the VM has snapshots. It is skipped
		/// entirely when the exclusion list is null or empty.
		/// </summary>
		private ErrorMessage BackupCheckVhdExcludeWithSnapshotStatus()
		{
			ErrorMessage errorMessage = null;
			if (virtualMachine.BackupSettings.ExcludedVirtualDiskList == null || virtualMachine.BackupSettings.ExcludedVirtualDiskList.Count == 0)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Exclude list is null or empty", null);
				return null;
			}
			try
			{
				HostType hostType = host.HostType;
				switch (hostType)
				{
					case HostType.HyperV:
					{
						BackupParameters operationParameters = job.OperationParameters as BackupParameters;
						if (operationParameters == null)
						{
							throw new ArgumentNullException();
						}
						// Outside Server 2016, snapshots are found from the source file list: any
						// .avhd or .avhdx file not added only by VSS fails, matched regardless of
						// case. On Server 2016 the provider is asked for the VM's snapshots
						// instead.
						if (osType != HostOperatingSystemType.Microsoft_Server_2016)
						{
							foreach (BackupSourceFile backupSourceFile in operationParameters.BackupSourceFiles.Where<BackupSourceFile>((BackupSourceFile b) => !b.AddedExclusivelyByVss))
							{
								if (!backupSourceFile.SourcePath.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) && !backupSourceFile.SourcePath.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase))
								{
									continue;
								}
								errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_011"), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
								errorMessage.Severity = ErrorMessageSeverity.Error;
								return errorMessage;
							}
						}
						else if (hyperVHostEnvironmentProvider.GetVirtualMachineSnapshots(host, virtualMachine).Count > 0)
						{
							errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_011"), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
							errorMessage.Severity = ErrorMessageSeverity.Error;
						}
						break;
					}
					case HostType.Vmware:
					{
						// VMware needs no source list here; the parameter type test only makes
						// sure this is a backup job before vSphere is asked for snapshots.
						if (!(job.OperationParameters is BackupParameters))
						{
							throw new ArgumentNullException();
						}
						if (providerFactory.VSphereEnvironmentProvider.SnapshotExists(host, virtualMachine))
						{
							errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_015"), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
							errorMessage.Severity = ErrorMessageSeverity.Error;
							return errorMessage;
						}
						break;
					}
				}
			}
			catch (Exception exception)
			{
				errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_106|^|" + MethodBase.GetCurrentMethod().Name, exception), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
				errorMessage.Severity = ErrorMessageSeverity.Error;
			}
			return errorMessage;
		}

		/// <summary>
		/// For Hyper-V backup jobs, checks that every source file that is not excluded exists in
		/// the VSS snapshot. Non-backup jobs and other host types return null, and failures of the
		/// check itself are only logged.
		/// </summary>
		private ErrorMessage BackupFileExistStatus()
		{
			ErrorMessage errorMessage = null;
			try
			{
				HostType hostType = host.HostType;
				if (hostType == HostType.HyperV)
				{
					string missingFilePath = "";
					if (job.JobType.OperationType == JobOperationType.BackupJob)
					{
						BackupParameters backupParameter = job.OperationParameters as BackupParameters;
						if (backupParameter == null)
						{
							throw new ArgumentNullException();
						}
						List<BackupSourceFile> backupSourceFiles = new List<BackupSourceFile>();
						// Passthrough disks and ISO files are not checked here; passthrough disks
						// are removed later by BackupCheckPassthroughDiskStatus and ISO files are
						// handled by BackupCheckMissingIsoFiles.
						foreach (BackupSourceFile backupSourceFile in backupParameter.BackupSourceFiles.Where<BackupSourceFile>((BackupSourceFile sourceFile) => !SourceFileTypes.IsPassthroughDisk(sourceFile.SourcePath)))
						{
							if (SourceFileTypes.IsIsoFile(backupSourceFile.SourcePath))
							{
								continue;
							}
							// Files excluded in the VM settings, or listed by value in
							// AdditionalExclusions (compared regardless of case), are only logged
							// and not checked.
							if (SourceFileTypes.IsBackupFileExcluded(virtualMachine, backupSourceFile.SourcePath))
							{
								Log(MethodBase.GetCurrentMethod().Name, "Skipping excluded: " + backupSourceFile.SourcePath, null);
							}
							else if (backupParameter.AdditionalExclusions != null && backupParameter.AdditionalExclusions.Any<KeyValuePair<string, string>>((KeyValuePair<string, string> excludedFilePair) => excludedFilePair.Value.Equals(backupSourceFile.SourcePath, StringComparison.OrdinalIgnoreCase)))
							{
								Log(MethodBase.GetCurrentMethod().Name, "Skipping additional exclude: " + backupSourceFile.SourcePath, null);
							}
							else if (!FileOp.Exists(backupSourceFile.VssPath))
							{
								// A missing autorecovery file in a crash-consistent snapshot is
								// tolerated and set aside for removal from the job's source list.
								if (backupParameter.SnapshotResult == SnapshotResult.SuccessCrashConsistent && backupSourceFile.AutoRecoveryFile)
								{
									Log(MethodBase.GetCurrentMethod().Name, "AUTORECOVERY FILE DOES NOT EXIST IN CRASH CONSISTENT VSS - IGNORING: " + backupSourceFile.VssPath, null);
									Log(MethodBase.GetCurrentMethod().Name, "Source path of nonexistent file: " + backupSourceFile.SourcePath, null);
									backupSourceFiles.Add(backupSourceFile);
								}
								else if (osType != HostOperatingSystemType.Microsoft_Server_2016 || !backupSourceFile.AutoRecoveryFile)
								{
									// Only the first missing path is kept for the message, but
									// every missing file is logged.
									Log(MethodBase.GetCurrentMethod().Name, "FILE DOES NOT EXIST: " + backupSourceFile.VssPath, null);
									Log(MethodBase.GetCurrentMethod().Name, "Source path of nonexistent file: " + backupSourceFile.SourcePath, null);
									if (string.IsNullOrEmpty(missingFilePath))
									{
										missingFilePath = backupSourceFile.SourcePath;
									}
								}
								else
								{
									Log(MethodBase.GetCurrentMethod().Name, "AUTORECOVERY FILE DOES NOT EXIST IN SERVER 2016 - IGNORING: " + backupSourceFile.VssPath, null);
									Log(MethodBase.GetCurrentMethod().Name, "Source path of nonexistent file in server 2016: " + backupSourceFile.SourcePath, null);
								}
							}
						}
						// Removal happens after the loop because the list being enumerated cannot
						// be changed during enumeration. It changes the job's parameters, so the
						// backup that follows does not see these files.
						if (backupSourceFiles.Count > 0)
						{
							Log(MethodBase.GetCurrentMethod().Name, string.Concat("Removing ", backupSourceFiles.Count, " non-existent autorecovery files in crash consistent VSS"), null);
							foreach (BackupSourceFile fileToRemove in backupSourceFiles)
							{
								backupParameter.BackupSourceFiles.Remove(fileToRemove);
							}
						}
					}
					else
					{
						return null;
					}
					if (!string.IsNullOrEmpty(missingFilePath))
					{
						errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_012|^|" + missingFilePath), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
						errorMessage.Severity = ErrorMessageSeverity.Error;
					}
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		/// <summary>
		/// Removes every passthrough disk from the job's backup source files on Hyper-V and never
		/// returns a message, so it only changes what the backup will copy.
		/// </summary>
		private ErrorMessage BackupCheckPassthroughDiskStatus()
		{
			ErrorMessage errorMessage = null;
			try
			{
				HostType hostType = host.HostType;
				if (hostType == HostType.HyperV)
				{
					BackupParameters operationParameters = job.OperationParameters as BackupParameters;
					if (operationParameters == null)
					{
						throw new ArgumentNullException();
					}
					List<BackupSourceFile> backupSourceFiles = new List<BackupSourceFile>();
					// Matches are collected first and removed in a second loop, because the source
					// list cannot be changed while it is being enumerated.
					foreach (BackupSourceFile backupSourceFile in operationParameters.BackupSourceFiles)
					{
						if (!SourceFileTypes.IsPassthroughDisk(backupSourceFile.SourcePath))
						{
							continue;
						}
						backupSourceFiles.Add(backupSourceFile);
					}
					foreach (BackupSourceFile passthroughDisk in backupSourceFiles)
					{
						operationParameters.BackupSourceFiles.Remove(passthroughDisk);
					}
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		/// <summary>
		/// Runs only on Hyper-V when ISO backup is switched on. An ISO path that does not exist
		/// yields a Warning, which does not stop the chain.
		/// </summary>
		private ErrorMessage BackupCheckMissingIsoFiles()
		{
			ErrorMessage errorMessage = null;
			try
			{
				HostType hostType = host.HostType;
				if (hostType == HostType.HyperV)
				{
					if (!virtualMachine.BackupSettings.BackupIsos)
					{
						return null;
					}
					BackupParameters operationParameters = job.OperationParameters as BackupParameters;
					if (operationParameters == null)
					{
						throw new ArgumentNullException();
					}
					foreach (BackupSourceFile backupSourceFile in operationParameters.BackupSourceFiles)
					{
						// Each missing ISO replaces the previous message, so only the last missing
						// ISO is reported.
						if (!SourceFileTypes.IsIsoFile(backupSourceFile.SourcePath) || FileOp.Exists(backupSourceFile.SourcePath))
						{
							continue;
						}
						errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_014|^|" + backupSourceFile.SourcePath), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
						errorMessage.Severity = ErrorMessageSeverity.Warning;
					}
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		private ErrorMessage BackupCheckMinimumVirtualDisks()
		{
			return null;
		}

		private ErrorMessage BackupCheckMixedCsvNonCsvFilesStatus()
		{
			return null;
		}

		/// <summary>
		/// For offsite copy and copy backup jobs, rebuilds the paths the latest successful backup's
		/// files should have in the primary location and asks the host which are missing. Any
		/// missing file gives an Error naming the first one.
		/// </summary>
		private ErrorMessage OffsiteBackupPrimaryFileExistStatus()
		{
			ErrorMessage errorMessage = null;
			try
			{
				List<string> expectedFilePaths = new List<string>();
				if (job.JobType.OperationType == JobOperationType.OffsiteCopyJob || job.JobType.OperationType == JobOperationType.CopyBackupJob)
				{
					// Scratch-file backups are skipped, as are runs where no backup data was
					// loaded or no successful history entry exists.
					if ((job.PreloadedConfig as Contracts.Data.Jobs.PreloadedConfig.OffsiteCopyPreloadedConfig).VirtualMachine.BackupSettings.BackupVersionFormat == BackupVersionFormat.ScratchFile)
					{
						return null;
					}
					if (!gotBackupData)
					{
						return null;
					}
					BackupHistory backupHistory = backupHistoryManager.GetLatestHistoryEntries(1, Contracts.Data.Controllers.BaseResult.Successful, true).FirstOrDefault<BackupHistory>();
					if (backupHistory == null)
					{
						return null;
					}
					IEnumerable<BackupFile> restoreFileList = backupHistoryManager.GetRestoreFileList(backupHistory);
					string backupFolderPath = providerFactory.BackupPathProvider.GetBackupFolderPath(primaryBackupLocation, host, virtualMachine);
					// The directory mappings database of the primary backup folder turns each
					// source folder into its folder in the backup; its copy lives in the temporary
					// folder.
					IDirectoryMappingsManager directoryMappingsManager = providerFactory.GetDirectoryMappingsManager(backupFolderPath, temporaryFolderProvider.FolderPath, providerFactory.BackupPathProvider.FoldersDbFileName, logProvider);
					foreach (BackupFile backupFile in restoreFileList)
					{
						if (backupFile.Excluded)
						{
							continue;
						}
						string destinationFolder = "";
						string filePath = "";
						// Outside Server 2016 the mapping is keyed by SourceFilePath. On Server
						// 2016 PlatformFilePath is used, and when the stored backup file name
						// differs from the platform file name, that name is put back into the
						// expected path.
						if (osType != HostOperatingSystemType.Microsoft_Server_2016)
						{
							providerFactory.BackupPathProvider.TranslateDestination(directoryMappingsManager, backupFile.SourceFilePath, out destinationFolder);
							filePath = Paths.Combine(Paths.Combine(directoryMappingsManager.DatabaseDirectory, destinationFolder), backupFile.ToString());
						}
						else
						{
							providerFactory.BackupPathProvider.TranslateDestination(directoryMappingsManager, backupFile.PlatformFilePath, out destinationFolder);
							filePath = Paths.Combine(Paths.Combine(directoryMappingsManager.DatabaseDirectory, destinationFolder), backupFile.ToString());
							if (!backupFile.BackupFileName.Equals(Paths.GetFileName(backupFile.PlatformFilePath), StringComparison.OrdinalIgnoreCase))
							{
								filePath = filePath.Replace(backupFile.BackupFileName, Paths.GetFileName(backupFile.PlatformFilePath));
							}
						}
						expectedFilePaths.Add(filePath);
					}
				}
				else
				{
					return null;
				}
				List<string> missingFiles = new List<string>();
				// The existence test runs on the host itself, through the Hyper-V provider or the
				// agent provider for VMware. Other host types leave the list empty and pass.
				switch (host.HostType)
				{
					case HostType.HyperV:
					{
						missingFiles = hyperVHostEnvironmentProvider.CheckFileExistStatus(host, expectedFilePaths);
						break;
					}
					case HostType.Vmware:
					{
						missingFiles = providerFactory.AgentEnvironmentProvider.CheckFileExistStatus(host, expectedFilePaths);
						break;
					}
				}
				if (missingFiles.Count > 0)
				{
					foreach (string missingFile in missingFiles)
					{
						Log(MethodBase.GetCurrentMethod().Name, "FILE DOES NOT EXIST: " + missingFile, null);
					}
					errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_212|^|" + missingFiles[0]), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
					errorMessage.Severity = ErrorMessageSeverity.Error;
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		private ErrorMessage OffsiteCheckEcHash()
		{
			return null;
		}

		private ErrorMessage OffsiteCheckServerAvailable()
		{
			return null;
		}

		private ErrorMessage OffsiteCheckStartFromScratchStatus()
		{
			return null;
		}

		/// <summary>
		/// For Hyper-V restores, a main or VHD restore path on a network location fails with
		/// ALTERR_ALLOWED_310. Otherwise the host is asked whether the drive letter of the main
		/// path is a mapped drive, which fails with ALTERR_ALLOWED_010.
		/// </summary>
		private ErrorMessage RestoreCheckMappedDrive()
		{
			ErrorMessage errorMessage = null;
			try
			{
				HostType hostType = host.HostType;
				if (hostType == HostType.HyperV)
				{
					RestoreParameters operationParameters = job.OperationParameters as RestoreParameters;
					if (operationParameters != null && (Paths.BasicPathOps.IsNetworkLocation(operationParameters.MainRestorePath) || Paths.BasicPathOps.IsNetworkLocation(operationParameters.VhdRestorePath)))
					{
						errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_310"), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
						errorMessage.Severity = ErrorMessageSeverity.Error;
					}
					else if (operationParameters != null && hyperVHostEnvironmentProvider.CheckForMappedDriveRestoreLocation(host, Paths.BasicPathOps.GetDriveLetter(operationParameters.MainRestorePath).ToString(CultureInfo.InvariantCulture)))
					{
						errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_010"), job.ID, GetErrorType(), ErrorMessageSeverity.Error, false);
						errorMessage.Severity = ErrorMessageSeverity.Error;
					}
				}
			}
			catch (Exception exception)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot perform allowed operation manager check", exception);
			}
			return errorMessage;
		}

		/// <summary>
		/// Traces under a label built from this type's name and the given method name, adding the
		/// exception when there is one.
		/// </summary>
		private void Log(string methodName, string message, Exception ex = null)
		{
			if (ex == null)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName, null), message);
				return;
			}
			logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName, null), message, ex);
		}

		/// <summary>
		/// Maps the job's operation type to the category stamped on every error message.
		/// CopyBackupJob shares OffsiteCopy with OffsiteCopyJob, and any type not listed gives
		/// Unknown.
		/// </summary>
		private ErrorMessageOperationType GetErrorType()
		{
			switch (job.JobType.OperationType)
			{
				case JobOperationType.BackupJob:
				case JobOperationType.ManualOffsiteBackupJob:
				{
					return ErrorMessageOperationType.Backup;
				}
				case JobOperationType.RestoreJob:
				{
					return ErrorMessageOperationType.Restore;
				}
				case JobOperationType.OffsiteCopyJob:
				{
					return ErrorMessageOperationType.OffsiteCopy;
				}
				case JobOperationType.OffsiteRestoreJob:
				{
					return ErrorMessageOperationType.OffsiteRestore;
				}
				case JobOperationType.CopyBackupJob:
				{
					return ErrorMessageOperationType.OffsiteCopy;
				}
				case JobOperationType.Export:
				{
					return ErrorMessageOperationType.Export;
				}
				case JobOperationType.ManualOffsiteRestoreJob:
				{
					return ErrorMessageOperationType.ManualOffsiteRestore;
				}
			}
			return ErrorMessageOperationType.Unknown;
		}

		/// <summary>
		/// Compares a VMware VM hardware version with the major.minor version of the target host.
		/// Any hardware version not in the table counts as compatible, and other host types throw
		/// NotSupportedException.
		/// </summary>
		private static bool IsVirtualMachineCompatibleWithHost(HostType hostType, string hostVersion, string vmVersion)
		{
			if (hostType != HostType.Vmware)
			{
				throw new NotSupportedException();
			}
			// The hardware number is the text after the first '-' in vmVersion; text with no '-'
			// makes the index fail.
			short vmHardwareVersion = Convert.ToInt16(vmVersion.Split(new char[] { '-' })[1]);
			string[] versionParts = hostVersion.Split(new char[] { '.' });
			// Only the first two dot-separated parts are used and parsed with the invariant
			// culture. For example, "5.1.0" becomes 5.1, and "6" alone becomes 6.
			double hostVersionNumber = Convert.ToDouble(string.Concat(versionParts[0], (versionParts.Length > 1 ? string.Concat(".", versionParts[1]) : string.Empty)), CultureInfo.InvariantCulture);
			// Each listed hardware version has a minimum host version: 4 needs 3, 7 needs 4, 8
			// needs 5, 9 needs 5.1, 10 needs 5.5 and 11 needs 6. For example, hardware 10 with
			// host "5.1.0" gives 5.1 < 5.5, so the result is false.
			if (vmHardwareVersion == 4 && hostVersionNumber < 3 || vmHardwareVersion == 7 && hostVersionNumber < 4 || vmHardwareVersion == 8 && hostVersionNumber < 5 || vmHardwareVersion == 9 && hostVersionNumber < 5.1 || vmHardwareVersion == 10 && hostVersionNumber < 5.5 || vmHardwareVersion == 11 && hostVersionNumber < 6)
			{
				return false;
			}
			return true;
		}
	}
}
