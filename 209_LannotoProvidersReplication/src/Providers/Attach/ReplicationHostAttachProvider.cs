/*
 * Attaches replicated Hyper-V virtual machines to the local host, and switches them off, on or
 * removes them. GetInstance builds the provider from a server factory. The 2016 attach path lets
 * the shared restore operations report the new VM name and system id. The 2012-range path restores
 * through a VSS restore provider under a guid and VSS metadata the caller supplies, and
 * GetAutorecoverSnapshotDefaultGuid is the separate call that yields a guid and VSS metadata. The
 * power and detach methods rebuild a Host from the replication details on every call; DetachVm
 * refuses a VM that is not turned off, so a running VM must go through SwitchOffVm first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Providers.Replication.Providers.Attach
{
	/// <summary>
	/// All fields are readonly and set once in the constructor. Calls share no mutable state beyond
	/// the injected collaborators.
	/// </summary>
	public class ReplicationHostAttachProvider : IReplicationHostAttachProvider
	{
		/// <summary>
		/// Used only to look up the autorecover snapshot guid. GetInstance also uses it to bind the
		/// shared restore operations.
		/// </summary>
		private readonly string sourceVirtualMachineSystemId;
		private readonly IHyperVSharedRestoreOperations hyperVSharedRestoreOperations;
		/// <summary>
		/// Invoked once per attach call, so each attach works with an import object created for
		/// this provider's logger.
		/// </summary>
		private readonly Func<ILogProvider, IHyperVRestoreImport> hyperVRestoreImportFactory;
		private readonly IHostEnvironmentProvider localHyperVHostEnvironmentProvider;
		private readonly IVssMetadataProvider vssMetadataProvider;
		/// <summary>
		/// Maps a tag to a VSS log file path; AttachVm2012 always passes "RESTORE".
		/// </summary>
		private readonly Func<string, string> vssLogPathFactory;
		private readonly Func<string, string, string, ILogProvider, IVssRestoreProvider> vssRestoreProviderFactory;
		private readonly ILogProvider logger;

		/// <summary>
		/// The restore operations and host environment provider are resolved once here. The import,
		/// log path and VSS restore provider factory members are passed as method groups, so they
		/// run later on each attach.
		/// </summary>
		public static IReplicationHostAttachProvider GetInstance(string sourceVirtualMachineSystemId, IOffsiteServerProviderFactory factory, ILogProvider logger)
		{
			var hyperVSharedRestoreOperations = factory.GetHyperVSharedRestoreOperations(sourceVirtualMachineSystemId, logger);
			var localHyperVHostEnvironmentProvider = factory.GetHyperVLocalHostEnvironmentProvider();

			return new ReplicationHostAttachProvider(
				sourceVirtualMachineSystemId,
				hyperVSharedRestoreOperations,
				factory.GetHyperVRestoreImportProvider,
				localHyperVHostEnvironmentProvider,
				factory.VssMetadataProvider,
				factory.GetVssLogPath,
				factory.GetVssRestoreProviderInstance,
				logger);
		}

		/// <summary>
		/// Each argument is checked only for null, in parameter order, and the first null one
		/// raises ArgumentNullException. An empty source id is accepted.
		/// </summary>
		public ReplicationHostAttachProvider(
			string sourceVirtualMachineSystemId,
			IHyperVSharedRestoreOperations hyperVSharedRestoreOperations,
			Func<ILogProvider, IHyperVRestoreImport> HyperVRestoreImportFactory,
			IHostEnvironmentProvider localHyperVHostEnvironmentProvider,
			IVssMetadataProvider vssMetadataProvider,
			Func<string, string> vssLogPathFactory,
			Func<string, string, string, ILogProvider, IVssRestoreProvider> vssRestoreProviderFactory,
			ILogProvider logger)
		{
			if (sourceVirtualMachineSystemId == null)
			{
				throw new ArgumentNullException("sourceVirtualMachineSystemId");
			}

			if (hyperVSharedRestoreOperations == null)
			{
				throw new ArgumentNullException("hyperVSharedRestoreOperations");
			}

			if (HyperVRestoreImportFactory == null)
			{
				throw new ArgumentNullException("HyperVRestoreImportFactory");
			}

			if (localHyperVHostEnvironmentProvider == null)
			{
				throw new ArgumentNullException("localHyperVHostEnvironmentProvider");
			}

			if (vssMetadataProvider == null)
			{
				throw new ArgumentNullException("vssMetadataProvider");
			}

			if (vssLogPathFactory == null)
			{
				throw new ArgumentNullException("vssLogPathFactory");
			}

			if (vssRestoreProviderFactory == null)
			{
				throw new ArgumentNullException("vssRestoreProviderFactory");
			}

			if (logger == null)
			{
				throw new ArgumentNullException("logger");
			}

			this.sourceVirtualMachineSystemId = sourceVirtualMachineSystemId;
			this.hyperVSharedRestoreOperations = hyperVSharedRestoreOperations;
			hyperVRestoreImportFactory = HyperVRestoreImportFactory;
			this.localHyperVHostEnvironmentProvider = localHyperVHostEnvironmentProvider;
			this.vssMetadataProvider = vssMetadataProvider;
			this.vssLogPathFactory = vssLogPathFactory;
			this.vssRestoreProviderFactory = vssRestoreProviderFactory;
			this.logger = logger;
		}

		/// <summary>
		/// A null details object fails at the first trace line. Every failure, including the
		/// unsupported-OS case, is traced and rethrown unchanged.
		/// </summary>
		public ReplicationAttachedVmDetails AttachVm2016(
			SortedList<string, string> mappedFilePaths,
			string mainRestorePath,
			ReplicationExtraDetails details,
			string attachVmName)
		{
			var methodBase = MethodBase.GetCurrentMethod();
			try
			{
				logger.Trace(this, methodBase, "Starting attach of vm " + attachVmName + " (" + details.VmName + ")");
				var import = hyperVRestoreImportFactory(logger);
				// DisableNicCard is set on every attach, so the attached VM starts with its
				// network adapter disabled.
				var restoreParameters = new RestoreParameters { MainRestorePath = mainRestorePath, NewRestoreVmName = attachVmName, DisableNicCard = true };
				string vmName;
				string vmSystemId;
				// Only an exact WindowsServer2016 value is accepted here; the 2012 range is
				// handled by AttachVm2012.
				if (details.OsType == HostOperatingSystemType.WindowsServer2016)
				{
					hyperVSharedRestoreOperations.PostRestoreOperations2016(import, mappedFilePaths, restoreParameters, out vmName, out vmSystemId);
				}
				else
				{
					throw new NotSupportedException(string.Format("OS {0} is not supported for attach", details.OsType));
				}

				logger.Trace(this, methodBase, "Vm attached as " + vmName + " with system id " + vmSystemId);

				// The system id reported by the restore operation must be a valid guid string, or
				// Guid.Parse throws a FormatException, which the catch below traces and rethrows.
				return new ReplicationAttachedVmDetails { NewAttachedVmGuid = Guid.Parse(vmSystemId), NewAttachedVmName = vmName };
			}
			catch (Exception e)
			{
				logger.Trace(this, methodBase, "Failed to attach VM", e);
				throw;
			}
		}

		/// <summary>
		/// Looks up the default autorecover snapshot guid for the source VM and also returns the
		/// VSS metadata the lookup produced.
		/// </summary>
		public ReplicationAutorecoverSnapshotDetails GetAutorecoverSnapshotDefaultGuid(string guestOsRestoreExtraInfo, string mainRestorePath)
		{
			var methodBase = MethodBase.GetCurrentMethod();
			try
			{
				logger.Trace(this, methodBase, "Starting autorecover snapshot guid for original vm " + sourceVirtualMachineSystemId);
				string vssMetaData;
				Exception exception;
				var autorecoverSnapshotGuid = vssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
					guestOsRestoreExtraInfo,
					sourceVirtualMachineSystemId,
					mainRestorePath,
					out vssMetaData,
					out exception);
				// The metadata provider reports failure through an out parameter instead of
				// throwing. Here the failure is wrapped in a new Exception whose message is an
				// error code, with the provider's exception kept as InnerException.
				if (exception != null)
				{
					throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", exception);
				}

				logger.Trace(this, methodBase, "Vm autorecover snapshot default guid is " + autorecoverSnapshotGuid);

				return new ReplicationAutorecoverSnapshotDetails { Defaultguid = autorecoverSnapshotGuid, VssMetaData = vssMetaData };
			}
			catch (Exception e)
			{
				logger.Trace(this, methodBase, "Failed to to get autorecover snapshot details", e);
				throw;
			}
		}

		/// <summary>
		/// Unlike AttachVm2016, the new VM's guid and name are chosen by the caller and are
		/// returned as given, not read back from the host.
		/// </summary>
		public ReplicationAttachedVmDetails AttachVm2012(
			string newAttachName,
			Guid newGuid,
			string mainRestorePath,
			string vssMetaData,
			List<string> restoredFileList,
			SortedList<string, string> substitutions,
			ReplicationExtraDetails details)
		{
			var methodBase = MethodBase.GetCurrentMethod();
			try
			{
				logger.Trace(this, methodBase, "Starting attach of vm " + newAttachName + " (" + details.VmName + ")");
				var import = hyperVRestoreImportFactory(logger);
				// OldRestoreVmName is set from the replicated VM's name, which the 2016 path does
				// not pass.
				var restoreParameters = new RestoreParameters { MainRestorePath = mainRestorePath, NewRestoreVmName = newAttachName, DisableNicCard = true, OldRestoreVmName = details.VmName };

				// Relies on the enum's numeric order: any value from WindowsServer2012 up to, but
				// not including, WindowsServer2016 takes this path, and everything else is
				// rejected.
				if (details.OsType >= HostOperatingSystemType.WindowsServer2012 && details.OsType < HostOperatingSystemType.WindowsServer2016)
				{
					var backupVssLogFile = vssLogPathFactory("RESTORE");
					logger.Trace(this, methodBase, "Vss log file to use = " + backupVssLogFile);
					// A new VSS restore provider is built for each attach, keyed by the new guid's
					// string form and the restore path.
					var vssRestoreProvider = vssRestoreProviderFactory(newGuid.ToString(), mainRestorePath, backupVssLogFile, logger);
					Exception exception;
					Exception warning;
					hyperVSharedRestoreOperations.PostRestoreMethods(
						newGuid.ToString(),
						vssMetaData,
						restoreParameters,
						restoredFileList,
						substitutions,
						vssRestoreProvider,
						false,
						out exception,
						out warning);
					// The reported exception object is thrown as it is, not wrapped. A warning
					// only logs and the attach still counts as successful.
					if (exception != null)
					{
						throw exception;
					}

					if (warning != null)
					{
						logger.TraceWarning(this, methodBase, "Warning occured during attach", warning);
					}
				}
				else
				{
					throw new NotSupportedException(string.Format("OS {0} is not supported for attach", details.OsType));
				}

				logger.Trace(this, methodBase, string.Format("Vm attached as {0} with system id {1}", newAttachName, newGuid));

				return new ReplicationAttachedVmDetails { NewAttachedVmGuid = newGuid, NewAttachedVmName = newAttachName };
			}
			catch (Exception e)
			{
				logger.Trace(this, methodBase, "Failed to attach VM", e);
				throw;
			}
		}

		/// <summary>
		/// A VM that is absent or already turned off returns at once without waiting. When force is
		/// false the VM first gets a graceful shutdown, and a hard turn-off is used only if that
		/// call throws.
		/// </summary>
		public void SwitchOffVm(Guid vmSystemId, ReplicationExtraDetails details, bool force)
		{
			var methodBase = MethodBase.GetCurrentMethod();
			try
			{
				logger.Trace(this, methodBase, string.Format("Switching off vm with id {0}. Force: {1}", vmSystemId, force));
				var host = GetHost(details);
				// The VM is identified by system id alone, so its name is unset and wait log
				// messages show a blank name.
				var vm = new VirtualMachine { VirtualMachineSystemId = vmSystemId.ToString() };

				if (localHyperVHostEnvironmentProvider.VirtualMachineExists(host, vm))
				{
					var state = localHyperVHostEnvironmentProvider.GetVirtualMachineState(host, vm);
					logger.Trace(this, methodBase, string.Format("Vm state is {0}", state));
					if (state != VirtualMachineState.TurnedOff)
					{
						if (force)
						{
							logger.Trace(this, methodBase, "turning off vm");
							localHyperVHostEnvironmentProvider.ShutDownVirtualMachine(host, vm);
						}
						else
						{
							try
							{
								logger.Trace(this, methodBase, "Shutting down vm");
								localHyperVHostEnvironmentProvider.GracefullyShutDownVirtualMachine(host, vm);
							}
							catch (Exception e)
							{
								logger.TraceWarning(this, methodBase, "Failed to shut down VM...trying turn off", e);
								localHyperVHostEnvironmentProvider.ShutDownVirtualMachine(host, vm);
							}
						}

						logger.Trace(this, methodBase, "Request to shut down has been sent");
						// Blocks until the VM reports TurnedOff or the one-hour wait runs out, and
						// throws unless TurnedOff was reached.
						WaitForVmToSwitchOff(host, vm);
					}
				}
				else
				{
					logger.Trace(this, methodBase, string.Format("Vm with id {0} is not present", vmSystemId));
				}
			}
			catch (Exception e)
			{
				logger.Trace(this, methodBase, "Failed to switch off VM", e);
				throw;
			}
		}

		/// <summary>
		/// A missing VM is logged and treated as already detached. An existing VM must be exactly
		/// TurnedOff, so a Saved or running VM raises InvalidOperationException before anything is
		/// deleted.
		/// </summary>
		public void DetachVm(Guid vmSystemId, ReplicationExtraDetails details)
		{
			var methodBase = MethodBase.GetCurrentMethod();
			try
			{
				logger.Trace(this, methodBase, string.Format("Detaching vm with id {0}", vmSystemId));
				var host = GetHost(details);
				var vm = new VirtualMachine { VirtualMachineSystemId = vmSystemId.ToString(), VirtualMachineName = string.Empty};

				if (localHyperVHostEnvironmentProvider.VirtualMachineExists(host, vm))
				{
					var state = localHyperVHostEnvironmentProvider.GetVirtualMachineState(host, vm);
					logger.Trace(this, methodBase, string.Format("Vm state is {0}", state));
					if (state != VirtualMachineState.TurnedOff)
					{
						throw new InvalidOperationException("Unable to detach as vm is not turned off");
					}

					localHyperVHostEnvironmentProvider.DeleteVirtualMachine(host, vm);
					logger.Trace(this, methodBase, "Vm Detached");
				}
				else
				{
					logger.Trace(this, methodBase, string.Format("Vm with id {0} is not present", vmSystemId));
				}
			}
			catch (Exception e)
			{
				logger.Trace(this, methodBase, "Failed to detach VM", e);
				throw;
			}
		}

		/// <summary>
		/// Because details is dynamic, the five properties are resolved at run time; an argument
		/// lacking one fails with a binder exception when this method runs, not at compile time.
		/// </summary>
		private Host GetHost(dynamic details)
		{
			return new Host
				   {
					   ID = details.HostId,
					   HostOperatingSystemType = details.OsType,
					   HostType = details.HostType,
					   HostName = details.HostName,
					   ClusterId = details.ClusterId,
				   };
		}

		/// <summary>
		/// Polls the VM state about every five seconds for up to one hour, stopping early on
		/// TurnedOff or Saved. Only TurnedOff succeeds; Saved, or whatever state was last seen when
		/// time runs out, throws an error code with the VM name and id joined by "|^|".
		/// </summary>
		private void WaitForVmToSwitchOff(Host host, VirtualMachine vm)
		{
			var methodBase = MethodBase.GetCurrentMethod();
			// Starting at Running means that if no poll ever runs, the check after the loop
			// throws.
			var currentState = VirtualMachineState.Running;
			// Set one second in the past so the first pass logs immediately; after that the
			// waiting message is written at most once a minute.
			var silentLogTime = DateTime.UtcNow.AddSeconds(-1);
			var deadline = new Deadline(TimeSpan.FromHours(1));
			while (!deadline.Expired)
			{
				if (silentLogTime <= DateTime.UtcNow)
				{
					logger.Trace(this, methodBase, "Waiting for Vm to shut down " + vm.VirtualMachineName + " " + vm.VirtualMachineSystemId);
					silentLogTime = DateTime.UtcNow.AddMinutes(1);
				}

				currentState = localHyperVHostEnvironmentProvider.GetVirtualMachineState(host, vm);
				if (currentState == VirtualMachineState.TurnedOff || currentState == VirtualMachineState.Saved)
				{
					logger.Trace(this, methodBase, string.Format("Vm {0} {1} state is {2}", vm.VirtualMachineName, vm.VirtualMachineSystemId, currentState));
					break;
				}

				deadline.SleepAtMost(TimeSpan.FromSeconds(5));
			}

			if (currentState != VirtualMachineState.TurnedOff)
			{
				logger.Trace(this, methodBase, "Vm " + vm.VirtualMachineName + " " + vm.VirtualMachineSystemId + " failed to turn off");
				throw new Exception("ALTERR_REPLICATIONHOSTATTACH_001|^|" + vm.VirtualMachineName + "|^|" + vm.VirtualMachineSystemId);
			}
		}

		/// <summary>
		/// Only requests the Running state and returns; it does not poll to confirm the VM actually
		/// started. The name and guid come from an earlier attach result.
		/// </summary>
		public void TurnOnVm(ReplicationAttachedVmDetails attachedVmDetails, ReplicationExtraDetails details)
		{
			var methodBase = MethodBase.GetCurrentMethod();
			try
			{
				logger.Trace(this, methodBase, string.Format("Switching on attached of vm {0} {1}", attachedVmDetails.NewAttachedVmName, attachedVmDetails.NewAttachedVmGuid));
				var vm = new VirtualMachine { VirtualMachineName = attachedVmDetails.NewAttachedVmName, VirtualMachineSystemId = attachedVmDetails.NewAttachedVmGuid.ToString() };
				var host = GetHost(details);

				localHyperVHostEnvironmentProvider.ChangeVirtualMachineState(
					host,
					vm,
					VirtualMachineState.Running);

				logger.Trace(this, methodBase, "Vm has been switched on");
			}
			catch (Exception e)
			{
				logger.Trace(this, methodBase, "Failed to switch on VM", e);
				throw;
			}
		}
	}
}
