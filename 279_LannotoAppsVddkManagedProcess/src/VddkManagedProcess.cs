/*
 * Hosts VDDK for a calling process. The constructor validates its inputs and logs a startup banner
 * and the arguments. It then, in order, loads VDDK through the configuration provider, hooks the
 * exit of the parent process and of this process, and opens a WCF ServiceHost for VddkManagedIpc.
 * The shared ManualResetEvent is set by either exit handler and is also handed to the IPC service;
 * setting it releases Program's wait, after which Dispose closes the host. Apart from argument
 * checks, only a VDDK load failure escapes the constructor; failures to hook the parent or open
 * the host are logged and the process keeps running.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Lannoto.Apps.VddkManagedProcess.ServiceImpl;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Installers;
using Lannoto.Providers.Vmware.Vddk;

namespace Lannoto.Apps.VddkManagedProcess
{
	internal class VddkManagedProcess : IDisposable
	{
		private readonly string vddkLogPrefix;
		private readonly VddkCommandLineArguments arguments;
		private readonly ManualResetEvent waitEvent;

		private readonly IProfileFolderProvider profileFolderProvider;
		private readonly IVmwareConfigurationProvider vmwareConfigurationProvider;
		private readonly ILogProvider logProvider;
		/// <summary>
		/// Null until InitialiseWcfipc creates it; SafeCloseWcfIpc resets it to null, so a second
		/// close does nothing.
		/// </summary>
		private ServiceHost ipcServiceHost;

		public VddkManagedProcess(string vddkLogPrefix, VddkCommandLineArguments arguments, ManualResetEvent waitEvent, IProfileFolderProvider profileFolderProvider, IVmwareConfigurationProvider vmwareConfigurationProvider, ILogProvider logProvider)
		{
			if (string.IsNullOrEmpty(vddkLogPrefix))
			{
				throw new ArgumentNullException(nameof(vddkLogPrefix));
			}

			if (arguments == null)
			{
				throw new ArgumentNullException(nameof(arguments));
			}

			if (waitEvent == null)
			{
				throw new ArgumentNullException(nameof(waitEvent));
			}

			// The identifier must be non-empty because it is appended to the IPC endpoint address
			// and distinguishes this process's listener.
			if (string.IsNullOrEmpty(arguments.EndPointIdentifier))
			{
				throw new ArgumentNullException(nameof(arguments.EndPointIdentifier));
			}

			if (logProvider == null)
			{
				throw new ArgumentNullException(nameof(logProvider));
			}

			this.vddkLogPrefix = vddkLogPrefix;
			this.arguments = arguments;
			this.waitEvent = waitEvent;
			this.profileFolderProvider = profileFolderProvider;
			this.vmwareConfigurationProvider = vmwareConfigurationProvider;
			this.logProvider = logProvider;

			var version = Assembly.GetExecutingAssembly().GetName().Version;

			var methodBase = System.Reflection.MethodInfo.GetCurrentMethod();
			logProvider.Trace(this, methodBase, string.Format("STARTUP: ***********************************************"));
			logProvider.Trace(this, methodBase, string.Format("STARTUP:"));
			logProvider.Trace(this, methodBase, string.Format("STARTUP:"));
			logProvider.Trace(this, methodBase, string.Format("BUILD VERSION: {0}", version));
			logProvider.Trace(this, methodBase, string.Format("STARTUP:"));

			logProvider.Trace(this, methodBase, string.Format("STARTUP:"));
			logProvider.Trace(this, methodBase, string.Format("STARTUP: ***********************************************"));
			LogArguments();

			// The order matters: VDDK must load before the IPC service that uses it is opened, and
			// a load failure throws before any listener exists.
			InitializeVmwareConfig();
			InitialiseClosingEvents();
			InitialiseWcfipc();
		}

		private void LogArguments()
		{
			var methodBase = MethodInfo.GetCurrentMethod();

			logProvider.Trace(this, methodBase, "Received Arguments: ");
			logProvider.Trace(this, methodBase, "EndPointIdentifier: " + arguments.EndPointIdentifier);
			logProvider.Trace(this, methodBase, string.Format("ProcessId:          {0}", arguments.ProcessId));
			logProvider.Trace(this, methodBase, string.Format("VddkMajor:          {0}", arguments.VddkMajor));
			logProvider.Trace(this, methodBase, string.Format("VddkMinor:          {0}", arguments.VddkMinor));
			logProvider.Trace(this, methodBase, "VddkLogFileName:    " + arguments.VddkLogFileName);
			logProvider.Trace(this, methodBase, "LogFileName:        " + arguments.LogFileName);
		}

		private void InitializeVmwareConfig()
		{
			var methodBase = System.Reflection.MethodInfo.GetCurrentMethod();
			try
			{
				// The VDDK log goes to a VddkLog folder under the profile log folder parent,
				// created if it does not exist.
				var vddkLogPath = Paths.Combine(Paths.Combine(profileFolderProvider.LogFolderParent, "VddkLog"), arguments.VddkLogFileName);

				logProvider.Trace(this, methodBase, "Using VDDK Log Path " + vddkLogPath);

				if (!FolderOp.Exists(Paths.GetDirectoryName(vddkLogPath)))
				{
					FolderOp.Create(Paths.GetDirectoryName(vddkLogPath));
				}

				InstallerTasksProvider.RemoveVddk5FileFromHomeFolder(logProvider);
				logProvider.Trace(this, methodBase, string.Format("Loading VDDK {0}.{1}", arguments.VddkMajor, arguments.VddkMinor));
				// Initialise reports failure through its return value and errorCode; this is
				// turned into an exception, which the catch logs and rethrows, so construction
				// fails.
				if (!vmwareConfigurationProvider.Initialise(arguments.VddkMajor, arguments.VddkMinor, vddkLogPath, out var errorCode))
				{
					throw new Exception("Could not initialise VDDK. Error Code: " + errorCode);
				}

				logProvider.Trace(this, methodBase, "VDDK initialised");
			}
			catch (Exception ex)
			{
				logProvider.Trace(this, methodBase, "Error while initialising VDDK", ex);
				throw;
			}
		}

		private void InitialiseClosingEvents()
		{
			var methodBase = MethodInfo.GetCurrentMethod();
			try
			{
				logProvider.Trace(this, methodBase, $"Attaching exited event to process {arguments.ProcessId}");
				// GetProcessById throws when no process has that id, for example if the caller has
				// already exited; the catch then only logs a warning, and closing depends on the
				// other signals.
				var process = Process.GetProcessById(arguments.ProcessId);
				// Exited is raised only after EnableRaisingEvents is set to true.
				process.EnableRaisingEvents = true;
				process.Exited += POnExitedParent;
				logProvider.Trace(this, methodBase, $"Exited event attached to process {arguments.ProcessId}");
			}
			catch (Exception ex)
			{
				logProvider.TraceWarning(this, methodBase, $"Failed to attach exited event to process {arguments.ProcessId}",ex);
			}

			
			// Hooked whether or not the parent was found, so shutdown of this process also sets
			// the wait event.
			AppDomain.CurrentDomain.ProcessExit += POnExitedCurrent;
		}

		private void InitialiseWcfipc()
		{
			try
			{
				logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Attempting to initialise WCF IPC");
				var serviceImpl = new VddkManagedIpc(VddkManagedDirect.Instance, waitEvent, logProvider);
				try
				{
					ipcServiceHost = new ServiceHost(serviceImpl);
				}
				catch (Exception exception)
				{
					logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Failed to initialise ServiceHost", exception);
				}
				var safeClose = false;
				try
				{
					var endPoints = ipcServiceHost.Description.Endpoints;
					// The address of the first configured endpoint gets the identifier appended to
					// its URI text, so a base ending in /Vddk/ with identifier 42 becomes
					// /Vddk/42; First throws when no endpoint is configured, and the catch below
					// logs it.
					endPoints.First().Address = new EndpointAddress(endPoints.First().Address.Uri?.ToString() + arguments.EndPointIdentifier);
					ipcServiceHost.Open();
					safeClose = true;
				}
				catch (Exception exception)
				{
					logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Failed to open service", exception);
				}
				finally
				{
					// A host that failed to open is aborted so that it does not stay half-open.
					if (!safeClose)
					{
						ipcServiceHost.Abort();
					}
				}

				
				// Success is judged by the final state rather than by the absence of exceptions;
				// any state other than Opened leads to a logged failure and a close.
				if (ipcServiceHost.State == CommunicationState.Opened)
				{
					logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"WCF IPC Host Successful - CommunicationState Opened");
					logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Listening on: {ipcServiceHost.Description.Endpoints.FirstOrDefault()?.Address.Uri}");
				}
				else
				{
					logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"WCF IPC Host Failed to start");
					SafeCloseWcfIpc();
				}

			}
			catch (Exception exception)
			{
				logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to initialise WCF IPC", exception);
			}
		}


		private void POnExitedParent(object sender, EventArgs eventArgs)
		{
			try
			{
				logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Parent exited event");
				// Setting the shared event releases Program's WaitOne; setting it more than once
				// has no further effect.
				waitEvent.Set();
			}
			catch
			{
				// ignored
			}
		}

		private void POnExitedCurrent(object sender, EventArgs eventArgs)
		{
			try
			{
				// Exceptions are swallowed because this runs as a process-exit event handler,
				// where nothing could handle them.
				logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Current exited event");
				waitEvent.Set();
			}
			catch
			{
				// ignored
			}
		}

		/// <summary>
		/// Only the IPC host is released here; the injected providers belong to Program's using
		/// blocks.
		/// </summary>
		public void Dispose()
		{
			try
			{
				logProvider.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Disposing");
				SafeCloseWcfIpc();
			}
			catch (Exception e)
			{
				logProvider.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Exception occured during dispose", e);
			}
		}

		private void SafeCloseWcfIpc()
		{
			if (ipcServiceHost != null)
			{
				var close = false;
				try
				{
					logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Closing WCF IPC");
					// Close shuts the host down gracefully; if it throws, the finally block aborts
					// the host instead.
					ipcServiceHost.Close();
					close = true;
				}
				catch (Exception ex)
				{
					logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Failed to close WCF IPC", ex);
				}
				finally
				{
					if (!close)
					{
						logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Aborting WCF IPC");
						ipcServiceHost.Abort();
					}
				}

				ipcServiceHost = null;
				logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Closed WCF IPC");
			}
		}
	}
}
