/*
 * Runs the offsite server as a Topshelf-hosted service. Start reads five ports from the AOS
 * service helper and opens the REST control, block transfer, replication data, bus and UI
 * endpoints, initialises VDDK and starts two log rotators; Stop closes them one at a time. Each
 * endpoint is built inside its own try/catch, so one failure is logged and the rest still start.
 * Two timers run on their own: one, created in the constructor, re-detects each replication host's
 * OS type every five minutes; the other trims the data transfer temp folder every two hours once
 * Start has run.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.OffsiteServer.Data.Asset;
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;
using Lannoto.Contracts.OffsiteServer.Data.Bus;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.UiRemote;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.Logging;
using Lannoto.Providers.Overrides;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Resources.Strings;
using Lannoto.Services.OffsiteServer.Library;
using Lannoto.Services.OffsiteServer.Library.Mappers;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.BusTcpServer;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Replication;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Rest;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Rest.ApiKeys;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.UiRemote;
using Topshelf;

namespace Lannoto.Services.OffsiteServer
{
	/// <summary>
	/// Topshelf calls Start and Stop; both public overloads always report success, so a failed
	/// endpoint shows up only in the logs.
	/// </summary>
	public class Service : ServiceControl
	{
		private ServiceHost controlServiceHost;
		private ServiceHost dataServiceHost;
		private ServiceHost uiServiceHost;
		private ServiceHost repliationDataServiceHost;
		private BusTcpServer busServer;
		private readonly ILogProvider logProvider;
		private readonly ICommunicationSecurityProvider communicationSecurityProvider;
		private ILogRotator logRotator;
		private ILogRotator connectorLogRotator;
		private readonly IJsonSerializer jsonSerializer = new JsonSerializer();
		/// <summary>
		/// Static, so the lock and the in-progress flag are shared by every Service instance in the
		/// process, not only by this one.
		/// </summary>
		private static readonly object ConnectivityTestLock = new object();
		private static bool connectivityTestInProgress;

		private readonly System.Timers.Timer cleanDataTransferTempTimer = new System.Timers.Timer();
		private readonly IOffsiteServerProviderFactory providerFactory;
		/// <summary>
		/// Created and armed in the constructor, so the connectivity check runs even if Start is
		/// never called or fails.
		/// </summary>
		private readonly System.Threading.Timer hostConnectivityTimer;

		public Service(ILogProvider logProvider, IOffsiteServerProviderFactory providerFactory, ICommunicationSecurityProvider communicationSecurityProvider)
		{
			if (logProvider is null)
			{
				throw new ArgumentNullException(nameof(logProvider));
			}

			if (providerFactory is null)
			{
				throw new ArgumentNullException(nameof(providerFactory));
			}

			if (communicationSecurityProvider is null)
			{
				throw new ArgumentNullException(nameof(communicationSecurityProvider));
			}

			this.logProvider = logProvider;
			this.providerFactory = providerFactory;
			this.communicationSecurityProvider = communicationSecurityProvider;

			// Due time is 1000 * 15 = 15,000 ms and period 1000 * 60 * 5 = 300,000 ms, so the
			// first check comes 15 seconds after construction and then every 5 minutes.
			this.hostConnectivityTimer = new System.Threading.Timer(this.ConnectivityCheckElapsed, null, 1000 * 15, 1000 * 60 * 5);
		}

		/// <summary>
		/// A callback that fires while an earlier one is still running returns at once. The flag is
		/// set under the lock and cleared in finally, so a failed run does not block later ones.
		/// </summary>
		private void ConnectivityCheckElapsed(object state)
		{
			lock (ConnectivityTestLock)
			{
				if (connectivityTestInProgress)
				{
					return;
				}
				connectivityTestInProgress = true;
			}

			try
			{
				bool change = false;
				// One context and unit of work serve all hosts and are disposed when the method
				// returns; updates are saved together at the end.
				using var context = this.providerFactory.ConfigProvider.DbContext;
				using var uow = context.CreateUnitOfWork(false);
				var replicationHosts = uow.ReplicationHosts.Get();
				foreach (var repHost in replicationHosts)
				{
					try
					{
						var cluster = uow.Clusters.Get(repHost.ClusterFk);
						var host = ReplicationHostMapper.ToHost(repHost, cluster);
						// If detection throws, GetHostOsVersion returns the OS type already on the
						// mapped host, so an unreachable host normally causes no update.
						var detectedOsType = GetHostOsVersion(host);
						if (detectedOsType != repHost.HostOperatingSystemType)
						{
							if (uow.ReplicationHosts.UpdateHostOperatingSystemType(repHost.Id, detectedOsType))
							{
								this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"HostOperatingSystemType for Host ID: {repHost.Id} has been set to {detectedOsType} from {repHost.HostOperatingSystemType}.");
								change = true;
							}
							else
							{
								this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Error: Failed to update replication host {repHost.Id} os type from {repHost.HostOperatingSystemType} to {detectedOsType}.");
								// This throw is caught by the per-host catch below, so it is only
								// logged, the loop moves on to the next host, and change is not
								// set for this host.
								throw new Exception($"ALTERR_CONFIGREPOS_199|^|{repHost.Id}");
							}
						}
					}
					catch (Exception ex)
					{
						this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Error: An error has been encountered while checking host {repHost.Id}.", ex);
					}
				}

				// SaveChanges runs only when at least one host's OS type was updated. If every
				// update failed or nothing differed, nothing is saved.
				if (change)
				{
					uow.SaveChanges();
				}
			}
			catch (Exception ex)
			{
				this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occurred in Handle Hosts Connectivity", ex);
			}
			finally
			{
				lock (ConnectivityTestLock)
				{
					connectivityTestInProgress = false;
				}
			}
		}

		/// <summary>
		/// Picks an environment provider by host type: Hyper-V uses the local or remote provider
		/// depending on IsLocalHost, VMware has its own, and any other type gives Undetected. On an
		/// exception it logs and returns the host's current OS type.
		/// </summary>
		private HostOperatingSystemType GetHostOsVersion(Contracts.Data.Config.Host host)
		{
			try
			{
				if (host.HostType == Contracts.Data.Config.HostType.HyperV)
				{
					if (host.IsLocalHost())
					{
						return this.providerFactory.GetHyperVLocalHostEnvironmentProvider().GetOperatingSystem(host);
					}
					else
					{
						return this.providerFactory.GetHyperVRemoteEnvironmentProvider(this.logProvider).GetOperatingSystem(host);
					}
				}

				if (host.HostType == Contracts.Data.Config.HostType.VMware)
				{
					return this.providerFactory.GetVmwareHostEnvironmentProvider(this.logProvider).GetOperatingSystem(host);
				}

				return HostOperatingSystemType.Undetected;
			}
			catch (Exception ex)
			{
				this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().FullName, MethodBase.GetCurrentMethod().Name), ex);
				return host.HostOperatingSystemType;
			}
		}

		/// <summary>
		/// Returns true even when Start throws. The cleanup timer is started here only if Start
		/// completed without throwing. Logging is wrapped again because the logger itself may
		/// throw.
		/// </summary>
		public bool Start(HostControl hostControl)
		{
			try
			{
				Start();
				this.cleanDataTransferTempTimer.Start();
			}
			catch (Exception ex)
			{
				try
				{
					this.providerFactory?.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to start service", ex);
				}
				catch (Exception)
				{
					//ignore logging errors
				}
			}

			return true;
		}

		private void Start()
		{
			Tls13.EnableTls13(this.providerFactory.DefaultLogger);

			// 7,200,000 ms is 2 hours. The handler is attached on each call to Start.
			this.cleanDataTransferTempTimer.Interval = 7200000;
			this.cleanDataTransferTempTimer.Elapsed += this.CleanDataTransferTempHelper;
			this.cleanDataTransferTempTimer.Enabled = true;
			this.providerFactory.AosServiceHelper.GetAosPorts(out int controlPort, out int restControlPort, out int busPort, out int dataPort, out int repDataPort);

			// The named mutex lets processes that use the same name take turns through the
			// endpoint setup and VDDK initialisation below.
			using (Mutex singleProgramInstanceMutex = new Mutex(false, "Lannoto Startup Sync Mutex: 38900115-aaf4-4c5a-9e59-67e334934bf3"))
			{
				bool obtainedMutex = false;
				try
				{
					try
					{
						// Waits at most 20 seconds. On timeout obtainedMutex stays false and setup
						// continues anyway, without owning the mutex and without releasing it
						// later.
						obtainedMutex = singleProgramInstanceMutex.WaitOne(new TimeSpan(0, 0, 0, 20));
					}
					catch (AbandonedMutexException)
					{
						// The previous owner crashed; the mutex is now ours and startup continues.
						obtainedMutex = true;
					}

					try
					{
						OffsiteServerRestService restService = new OffsiteServerRestService(this.providerFactory, busPort);
						// Listens on all IPv4 interfaces at restControlPort. The bus port is
						// passed in as well, so the REST service knows which port the bus uses.
						this.controlServiceHost = RestServiceFactory.BuildService(restService, this.providerFactory, "OffsiteServerRestService", "0.0.0.0", restControlPort.ToString());
					}
					catch (Exception ex)
					{
						this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize OffsiteServerRestService", ex);
					}

					try
					{
						// The block transfer endpoint uses controlPort, not restControlPort, and
						// passes Int32.MaxValue for all three numeric limits.
						this.dataServiceHost = BlockTransferServiceManager.BuildService(new BlockTransferService(this.providerFactory), Int32.MaxValue, Int32.MaxValue, Int32.MaxValue, new BlockTransferConnectionDetails()
						{
							ServerAddress = "0.0.0.0",
							Port = controlPort.ToString(),
						});
					}
					catch (Exception ex)
					{
						this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize BlockTransferService", ex);
					}

					try
					{
						// Replication data requests are authorised by the same static Authorize
						// method the REST service uses.
						ReplicationDataService replicationDataService = new ReplicationDataService(ReplicationTargetManager.GetInstance(this.providerFactory), this.providerFactory.ReplicationTargetFileUploader, OffsiteServerRestService.Authorize, this.providerFactory.ReplicationLogger);
						this.repliationDataServiceHost = ReplicationDataServiceFactory.BuildService(replicationDataService, this.providerFactory, "ReplicationDataService", "0.0.0.0", repDataPort.ToString());
					}
					catch (Exception ex)
					{
						this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize ReplicationDataService", ex);
					}

					try
					{
						this.InitializeVmwareConfig();
					}
					catch (Exception ex)
					{
						this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "VDDK process cannot be started.", ex);
					}
				}
				catch (AbandonedMutexException)
				{
					// An abandoned mutex passes ownership to this thread, so it is marked as
					// obtained and released in finally.
					obtainedMutex = true;
				}
				finally
				{
					try
					{
						// ReleaseMutex is called only when this thread owns the mutex, because
						// releasing a mutex you do not own throws.
						if (obtainedMutex)
						{
							singleProgramInstanceMutex.ReleaseMutex();
						}
					}
					catch (Exception ex)
					{
						this.providerFactory.DefaultLogger.Trace("Start", "Failed to Release StartupSync Mutex", ex);
					}
				}
			}

			IJobManager jobManager = null;
			try
			{
				jobManager = this.providerFactory.JobManager;
			}
			catch (Exception ex)
			{
				this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to get Job Manager", ex);
			}

			// The bus is built only if the job manager could be obtained, since the bus server is
			// constructed from it.
			if (jobManager != null)
			{
				try
				{
					//Start the bus service
					if (this.busServer != null)
					{
						throw new InvalidOperationException("Bus service is already started");
					}
					this.busServer = BusServiceManager.BuildService(this.providerFactory.JobManager, 100, new BusConnectionDetails
					{
						ListenEndPoint = new IPEndPoint(IPAddress.Any, busPort),
					}, this.providerFactory.DefaultLogger);
				}
				catch (Exception ex)
				{
					this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize BusService", ex);
				}
			}

			// Not awaited, so Start carries on and returns while the CMC status is read and
			// replication and boot statuses are marked as failed in the background.
			Task.Factory.StartNew(() =>
			{
				this.LoadAosCmcManager();
				this.providerFactory.ReplicationSummaryProvider.MarkReplicationAndBootStatusAsFailed();
			});

			var profileFolderProvider = this.providerFactory.ProfileFolderProvider;

			try
			{
				// The maximum session duration comes from an override file under the profile
				// folder and is passed into the UI service.
				var maxDurationOverride = new Override<int?>(this.logProvider, profileFolderProvider.SessionMaximumDurationOverridePath).GetValue(false);

				var uiService = new OffsiteServerUiService(this.providerFactory, this.communicationSecurityProvider, maxDurationOverride);
				this.uiServiceHost = UiServiceFactory.BuildService(uiService, this.providerFactory, "OffsiteServerUiService", "0.0.0.0", dataPort.ToString());

				// Runs only after the UI service host has been built; if building the host throws,
				// these operations are skipped.
				uiService.PostInitializeOperations();
			}
			catch (Exception ex)
			{
				this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize OffsiteServerUiService", ex);
			}

			try
			{
				var logRotationProvider = new LogRotationProvider(this.providerFactory.DefaultLogger, profileFolderProvider.LogFolderParent, profileFolderProvider.LogArchiveFolder, 256, 2048);
				this.logRotator = new LogRotator(this.providerFactory.DefaultLogger, logRotationProvider);
				this.logRotator.Start();
			}
			catch (Exception ex)
			{
				this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to enable log rotation", ex);
				// On failure the partly created rotator is stopped and its field cleared, so Stop
				// does not act on it later.
				this.StopLogRotator();
			}

			try
			{
				var connectorLogRotationProvider = new LogRotationProvider(this.providerFactory.DefaultLogger, profileFolderProvider.ConnectorOffsiteServerLogsParent, profileFolderProvider.ConnectorOffsiteServerLogsArchive, 256, 2048);
				this.connectorLogRotator = new LogRotator(this.providerFactory.DefaultLogger, connectorLogRotationProvider);
				this.connectorLogRotator.Start();
			}
			catch (Exception ex)
			{
				this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to enable connector log rotation", ex);
				this.StopConnectorLogRotator();
			}
		}

		public bool Stop(HostControl hostControl)
		{
			this.Stop();
			return true;
		}

		/// <summary>
		/// Each host is closed in its own try block and its field is cleared only when Close
		/// succeeds. Errors are swallowed so that one failing host does not stop the others from
		/// closing.
		/// </summary>
		private void Stop()
		{
			try
			{
				this.cleanDataTransferTempTimer.Stop();
				this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Replication Timer stopped ");
			}
			catch (Exception ex)
			{
				this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Replication Timer during stop", ex);
			}

			if (this.controlServiceHost != null)
			{
				try
				{
					this.controlServiceHost.Close();
					this.controlServiceHost = null;
				}
				catch
				{
				}
			}

			if (this.dataServiceHost != null)
			{
				try
				{
					this.dataServiceHost.Close();
					this.dataServiceHost = null;
				}
				catch
				{
				}
			}
			if (this.repliationDataServiceHost != null)
			{
				// The replication host is closed through SafeCloseDataService instead of Close,
				// and its field is not cleared afterwards.
				ReplicationDataServiceFactory.SafeCloseDataService(this.repliationDataServiceHost);
			}

			if (this.uiServiceHost != null)
			{
				try
				{
					this.uiServiceHost.Close();
					this.uiServiceHost = null;
				}
				catch
				{
				}
			}

			if (this.busServer != null)
			{
				try
				{
					this.busServer.Close();
					this.busServer = null;
				}
				catch
				{
				}
			}

			this.StopLogRotator();
			this.StopConnectorLogRotator();
		}

		/// <summary>
		/// The field is cleared only if Stop succeeds. An exception is swallowed and the rotator
		/// reference is kept.
		/// </summary>
		private void StopLogRotator()
		{
			if (this.logRotator != null)
			{
				try
				{
					this.logRotator.Stop();
					this.logRotator = null;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Same as StopLogRotator, with the null check done by the conditional call; a null rotator
		/// just gets the field set to null again.
		/// </summary>
		private void StopConnectorLogRotator()
		{
			try
			{
				this.connectorLogRotator?.Stop();
				this.connectorLogRotator = null;
			}
			catch
			{
			}
		}

		private void LoadAosCmcManager()
		{
			try
			{
				MspStatus status = this.providerFactory.AosCmcManager.GetCmcStatus();
				this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), $"Aos CMC Connection status {status.ConnectionStatus} - {status.DisconnectedReason}");
			}
			catch (Exception ex)
			{
				this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize AosCmcManager", ex);
			}
		}

		/// <summary>
		/// Runs on the timer's thread every two hours. It uses the DataTransferTemp folder under
		/// the profile parent, or under TempFolderOverride when that is non-empty, and trims it
		/// only if it exists.
		/// </summary>
		private void CleanDataTransferTempHelper(object sender, ElapsedEventArgs e)
		{
			var currentTempFolderOverride = this.providerFactory.ProfileFolderProvider.TempFolderOverride;
			var currentTempDataTransferFolder =
				Paths.Combine(this.providerFactory.ProfileFolderProvider.ProfileFolderParent, FileAndFolderNames.DataTransferTemp);
			if (!string.IsNullOrEmpty(currentTempFolderOverride))
			{
				currentTempDataTransferFolder = Paths.Combine(currentTempFolderOverride, FileAndFolderNames.DataTransferTemp);
				this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "DataTransferTemp override found");
			}

			this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Clearing\u00A0DataTransferTemp folder.\u00A0\u00A0Path:\u00A0" + currentTempDataTransferFolder);

			if (FolderOp.Exists(currentTempDataTransferFolder))
			{
				var freeSpace = 0L;
				this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "DataTransferTemp folder exists. Path: " + currentTempDataTransferFolder);
				// Free space is always measured for the profile folder parent's drive, even when
				// the override points the temp folder somewhere else. The return value, not the
				// ref argument, goes to the trim.
				var currentFreeSpace = this.providerFactory.DriveProvider.GetFreeSpace(this.providerFactory.ProfileFolderProvider.ProfileFolderParent, ref freeSpace);
				this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Calculated free space on system drive is: " + currentFreeSpace.ToString());

				this.providerFactory.DtTempRotationProvider.TrimTempDataBySize(currentTempDataTransferFolder, 5120, this.logProvider, currentFreeSpace, 3);
				this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "DataTransferTemp folder trim check completed. Path: " + currentTempDataTransferFolder);
			}
		}

		/// <summary>
		/// Builds a per-start VDDK log path, removes the VDDK 5 file from the home folder, then
		/// initialises the VMware provider with the configured major and minor versions. A failed
		/// initialisation and any exception are logged, not thrown.
		/// </summary>
		private void InitializeVmwareConfig()
		{
			try
			{
				// The first character of the timestamp extension is dropped and ".log" is
				// appended, giving the file suffix.
				var fileTimeStamp = this.providerFactory.PathTimestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1);

				fileTimeStamp = fileTimeStamp + ".log";

				var productDisplayName = this.providerFactory.ProductBrandManager.BackupAgentDisplayName;
				var vddkSettings = this.providerFactory.GetOffsiteServerSettingsProvider().GetStartupConfiguration(productDisplayName);

				// A blank service name is replaced by a new GUID, so such a run's log file name
				// does not match any earlier one; for a name "S" the file is
				// LogFolderParent/VddkLog/S-Vddk-<timestamp>.log.
				var installedServiceName = string.IsNullOrWhiteSpace(vddkSettings.InstalledServiceName) ? Guid.NewGuid().ToString() : vddkSettings.InstalledServiceName;

				var fullVddkPath = Paths.Combine(Path.Combine(this.providerFactory.ProfileFolderProvider.LogFolderParent, "VddkLog"),
					installedServiceName + "-" + "Vddk" + "-" + fileTimeStamp);

				// The VddkLog directory is created on first use, before the provider is given a
				// path inside it.
				if (!FolderOp.Exists(Paths.GetDirectoryName(fullVddkPath)))
				{
					FolderOp.Create(Paths.GetDirectoryName(fullVddkPath));
				}

				Providers.Installers.InstallerTasksProvider.RemoveVddk5FileFromHomeFolder(this.logProvider);
				this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Loading VDDK {vddkSettings.VddkMajor}.{vddkSettings.VddkMinor}");

				if (!this.providerFactory.GetVmwareConfigurationProvider().Initialise(vddkSettings.VddkMajor, vddkSettings.VddkMinor,
					fullVddkPath, out var errorCode))
				{
					this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Could not initialise VDDK. Error Code: " + errorCode);
				}
			}
			catch (Exception ex)
			{
				this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Error while initialising VDDK", ex);
			}
		}
	}
}
