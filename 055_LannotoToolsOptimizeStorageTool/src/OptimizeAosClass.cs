/*
 * Runs storage optimization over a list of backup folders, one folder at a time. For each folder
 * that exists, it chooses local or network handling by a leading backslash, builds a job with a
 * fresh GUID id and auth token, and registers that token with a dedup admin client. It then starts
 * an optimization controller, blocks until the controller's ready trigger hands back results, and
 * prints the freed bytes. _locationType is shared state: InitializeParameters writes it and
 * GetBackupLocation reads it, so InitializeParameters must run first for each path. An exception
 * in the loop ends the remaining folders and is kept in Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Drives;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.Controllers.CdpLocalControllers;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SblStore;
using Lannoto.Tools.OptimizeStorageTool.Util;
using Path = System.IO.Path;

namespace Lannoto.Tools.OptimizeStorageTool
{
	class OptimizeAosClass
	{
		/// <summary>
		/// Reset before each controller start and set by the ready trigger; WaitForControllerResult
		/// blocks on it with no timeout.
		/// </summary>
		private readonly ManualResetEvent _controllerReady = new ManualResetEvent(false);
		// The tool's own factory, which serves both IProviderFactory generations: the controller
		// takes it as its IProviderFactory, and the tool reads DedupProvider from it.
		private readonly OptimizeStorageToolProviderFactory _providerFactory;
		private readonly List<string> _backupLocationPathList;
		private RdfOptimizationOperationResults _controllerResult;
		private ILogProvider _logger;
		private ILogProviderFactory _logProviderFactory;
		public object Error;
		private LocationType _locationType;
		private AosProviderFactory _aosProviderFactory;
		private readonly string _specificRealm;
		private readonly int _specificOperationTimeout;

		public OptimizeAosClass(List<string> backupLocationList, ILogProvider logger, string specificRealm,
			int specificOperationTimeout)
		{
			_backupLocationPathList = backupLocationList;
			_logger = logger;
			_specificRealm = specificRealm;
			_specificOperationTimeout = specificOperationTimeout;
			// The log file is named after the executing assembly plus the current UTC date as
			// year-month-day, with a .log extension.
			_logProviderFactory =
				new OptStorageLogProviderFactory(string.Format("{0}_{1:yyyy'-'MM'-'dd}.log",
					Assembly.GetExecutingAssembly().GetName().Name, DateTime.UtcNow));
			_providerFactory = new OptimizeStorageToolProviderFactory();
			// The controllers open the store library through its process-wide inception, which
			// the services start and the tool starts here; the tool's locations are folders.
			SblStoreHelper.InitializeInception(_providerFactory.ProfileFolderProvider, false, false);
			// Used only to open the configuration store when a network location must be looked up.
			_aosProviderFactory = new AosProviderFactory(_providerFactory.ProductVersion);
		}

		public void Runner()
		{
			try
			{
				foreach (string backupLocationPath in _backupLocationPathList)
				{
					// A missing folder is reported and skipped, and the loop goes on to the next
					// path.
					if (FolderOp.Exists(backupLocationPath))
					{
						Console.WriteLine("Starting storage optimization on backup location " + backupLocationPath);
						InitializeParameters(backupLocationPath);
						StartRdfController(backupLocationPath);
					}
					else
					{
						Console.WriteLine("Backup location path " + backupLocationPath + " does not exists.");
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Trace(MethodBase.GetCurrentMethod().Name, ex);
				Error = ex;
			}
		}

		private void InitializeParameters(string backupLocationPath)
		{
			try
			{
				// A path such as \\server\share counts as network; anything else, including a
				// relative path, counts as local.
				if (backupLocationPath.StartsWith(@"\"))
				{
					_locationType = LocationType.Network;
					_logger.Trace(MethodBase.GetCurrentMethod().Name,
						$"Network backup location detected {backupLocationPath}");
				}
				else
				{
					_locationType = LocationType.Local;
					_logger.Trace(MethodBase.GetCurrentMethod().Name,
						$"Local backup location detected {backupLocationPath}");
				}
			}
			catch (Exception ex)
			{
				_logger.Trace(MethodBase.GetCurrentMethod().Name, ex);
				Error = ex;
			}
		}

		private void StartRdfController(string backupLocationPath)
		{
			var job = GetJobDetails(backupLocationPath);
			_logger.Trace(MethodBase.GetCurrentMethod().Name, $"Starting RDF Optimization controller for Job id {job.ID}");
			// The dedup service address and port come from the application settings.
			var dedupClient = new DedupServiceAdminClient(Properties.Settings.Default.DedupServiceAddress,
				Properties.Settings.Default.DedupServicePort, _providerFactory.DefaultLogger);
			dedupClient.Start();

			// The token is registered before the controller runs and removed in finally, so it is
			// withdrawn and the client stopped even when the controller throws.
			dedupClient.AddAuthToken(job.ID, job.StoreAuthToken);
			try
			{
				var rdfOptimizationOperationResults = StartControllerAndGetResult(job);
				Console.WriteLine(
					$"Total Freed Space {rdfOptimizationOperationResults.RdfOptimizationResults.TotalFreed} bytes for backup location {backupLocationPath}");
			}
			finally
			{
				dedupClient.RemoveAuthToken(job.ID, job.StoreAuthToken);
				dedupClient.Stop();
			}
		}

		private Job GetJobDetails(string backupLocationPath)
		{
			var backupLocation = GetBackupLocation(backupLocationPath);

			// Each call makes new GUIDs, so every folder gets its own job id and store token.
			return new Job
			{
				ID = Guid.NewGuid().ToString(),
				StoreAuthToken = Guid.NewGuid().ToString(),
				JobType = new JobType
				{
					OperationType = JobOperationType.BackupLocationOptimization,
					SubOperationType = JobSubOperationType.None,
					Remote = false
				},
				OperationParameters = new RdfOptimizationParameters
				{
					Remote = false,
					RootFolderName = Resources.Strings.FileAndFolderNames.V7SBasePath,
					RdfOptimizationSelector = new Contracts.Data.DataTransfer.Dedup.Operations.RdfOptimizationSelector
					{
						BackupLocation = backupLocation
					}
				},
				PreloadedConfig = GetBackupLocationPool(backupLocation)
			};
		}

		private RdfOptimizationOperationResults StartControllerAndGetResult(Job job)
		{
			// The realm and operation timeout given to the tool are passed straight through to the
			// controller.
			var rdfOptimizationController = new CdpRdfOptimizationController(job, _providerFactory,
				new ControllerLoggerPathBuilder(_providerFactory.PathTimestampProvider, _providerFactory.ProfileFolderProvider),
				_logProviderFactory, _logger, true, _specificRealm, _specificOperationTimeout);
			// Without this reset, a Set left over from the previous folder would release the wait
			// at once and return the old result.
			_controllerReady.Reset();
			rdfOptimizationController.RawRdfOptimizationProgress += (sender, args) => { Console.WriteLine(args.ProgressString); };
			// Subscribing before Start means a ready trigger raised during or soon after start is
			// not missed.
			rdfOptimizationController.ReadyEvent.Triggered.Subscribe(OnReadyTrigger);
			rdfOptimizationController.Start();
			return WaitForControllerResult();
		}

		private Contracts.Data.Jobs.PreloadedConfig.RdfOptimizationPreloadedConfig GetBackupLocationPool(
			BackupLocation backupLocation)
		{
			// The controller reads only whether the pool rotates drives; the location being
			// optimized travels in the parameters' selector.
			var backupLocationPool = new Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool();
			return new Contracts.Data.Jobs.PreloadedConfig.RdfOptimizationPreloadedConfig
			{
				DedupServiceDetails = _providerFactory.DedupProvider.GetDedupServiceDetails(
					_providerFactory.ProfileFolderProvider, _logger),
				BackupLocationPool = backupLocationPool
			};
		}

		private BackupLocation GetBackupLocation(string backupLocationPath)
		{
			BackupLocation backupLocation;
			if (_locationType == LocationType.Local)
			{
				// For "D:\Backups\Set1" the root is "D:\" and the subfolder "Backups\Set1"; the
				// volume serial of D: identifies the drive. A null root counts as length 0.
				var drive = Path.GetPathRoot(backupLocationPath);
				var subFolderPath = backupLocationPath.Substring(drive?.Length ?? 0);
				var volumeSerialNumber = LocalDrives.GetSingleDrive(drive, false).VolumeSerialNumber;
				backupLocation = new LocalBackupLocation
				{
					Description = backupLocationPath,
					Directory = subFolderPath,
					VolumeSerialNumber = volumeSerialNumber
				};
			}
			else
			{
				// The unit of work is disposed when the lookup and preparation finish.
				using (IConfigUow configUow = _aosProviderFactory.ConfigProvider.GetConfigUow(true))
				{
					// Network locations are looked up among configured ones by UNC path,
					// ignoring case; with no match the result is null. The config store holds
					// them in the shared-contracts form.
					var networkLocation = configUow.BackupLocations.Get()
						.Where(x => (int) x.LocationType == (int) _locationType)
						.ToList()
						.Cast<Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation>()
						.FirstOrDefault(x => Paths.Compare(x.UncPath.ToLowerInvariant(), backupLocationPath.ToLowerInvariant()));
					// With no match, the null-conditional logs an empty id instead of throwing.
					_logger.Trace(MethodBase.GetCurrentMethod().Name, "The backup location ID: " + networkLocation?.ID);
					// Checks the UNC path, connects with the location's credential and checks
					// that the folder exists.
					_providerFactory.BackupLocationPoolManager.PrepareBackupLocation(networkLocation);
					// A null match stays null, since the conversion returns null for null.
					backupLocation = ToNetworkBackupLocation(networkLocation);
				}
			}

			return backupLocation;
		}

		/// <summary>
		/// Copies each field into the contracts' form and rebuilds the credential as a new object;
		/// a null location gives null and a null credential stays null.
		/// </summary>
		private static NetworkBackupLocation ToNetworkBackupLocation(Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation location)
		{
			if (location == null) return null;
			return new NetworkBackupLocation
			{
				ID = location.ID,
				Description = location.Description,
				BackupLocationPoolId = location.BackupLocationPoolId,
				Priority = location.Priority,
				CredentialFk = location.CredentialFk,
				UncPath = location.UncPath,
				Size = location.Size,
				FreeSpace = location.FreeSpace,
				Credential = location.Credential == null ? null : new NetworkCredential(location.Credential.ID,
					location.Credential.Username, location.Credential.Password, location.Credential.Domain)
			};
		}

		private void ControllerOnReadyEvent(object sender, Contracts.Data.Jobs.JobEventArgs jobEventArgs)
		{
			// The as-cast yields null when the result is of another type, whereas OnReadyTrigger's
			// direct cast would throw.
			_controllerResult = (object) jobEventArgs.Job.OperationResult as RdfOptimizationOperationResults;
			_controllerReady.Set();
		}

		private void OnStartTrigger(Contracts.Interfaces.EventHandling.IEventTrigger eventTrigger)
		{
			// The direct cast throws InvalidCastException if the trigger is not a job trigger.
			var jobTrigger = (Contracts.Data.EventHandling.JobEventTrigger) eventTrigger;
		}

		private void OnReadyTrigger(Contracts.Interfaces.EventHandling.IEventTrigger eventTrigger)
		{
			var result = (Contracts.Data.EventHandling.JobEventTrigger) eventTrigger;
			// Runs on the controller's thread; the result is stored before Set so the waiting
			// thread reads it after release.
			// The trigger's job carries the result as its base type of the shared contracts.
			_controllerResult = (RdfOptimizationOperationResults) (object) result.Job.OperationResult;
			_controllerReady.Set();
		}

		private void OnMessageTrigger(Contracts.Interfaces.EventHandling.IEventTrigger eventTrigger)
		{
			// The direct cast throws InvalidCastException if the trigger is not a message trigger.
			var messageTrigger = (Contracts.Data.EventHandling.MessageEventTrigger) eventTrigger;
		}

		/// <summary>
		/// Returns whatever the ready trigger stored, which can be null if the job carried no
		/// result.
		/// </summary>
		private RdfOptimizationOperationResults WaitForControllerResult()
		{
			_controllerReady.WaitOne();
			return _controllerResult;
		}
	}
}
