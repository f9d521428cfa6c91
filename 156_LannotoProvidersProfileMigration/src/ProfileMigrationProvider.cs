/*
 * Decides whether an older ("V8") profile can be migrated into the current profile, and gathers
 * the data that migration needs. The two status methods first wait for the current config database
 * and its schema. They then run several independent probes as parallel tasks and merge the results
 * into a ProfileMigrationSupport, turning any exception into a fallback "not supported" result.
 * The list methods open the V8 SQLite summary or config file and may ATTACH a second file to join
 * across them. Their results feed FilterOutConflictedVMs. LaunchProfileMigratorExe either starts
 * the migrator process or writes a batch file that will start it.
 */
using Lannoto.Base.Drives;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ProfileMigration.Helpers;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;
using Lannoto.Providers.Config.Helpers;
using static Lannoto.Providers.Config.Helpers.Schema;
using Lannoto.Base.Utilities.FileSystem;

namespace Lannoto.Providers.ProfileMigration
{
	public class ProfileMigrationProvider : IProfileMigrationProvider
	{
		/// <summary>
		/// Supplies parent folders and database paths for both profile generations. It and the
		/// service provider below are fixed at construction and shared by the probe tasks.
		/// </summary>
		private readonly IProfileFolderProvider profileFolderProvider;
		private readonly IWindowsServiceProvider windowsServiceProvider;
		public ProfileMigrationProvider
			(
			IProfileFolderProvider profileFolderProvider,
			IWindowsServiceProvider windowsServiceProvider
			)
		{
			// Both dependencies are required. Every probe reaches one of them, so a null is
			// rejected here rather than failing later inside a task.
			if (profileFolderProvider == null)
			{
				throw new ArgumentNullException("profileFolderProvider");
			}

			if (windowsServiceProvider == null)
			{
				throw new ArgumentNullException("windowsServiceProvider");
			}

			this.profileFolderProvider = profileFolderProvider;
			this.windowsServiceProvider = windowsServiceProvider;
		}

		/// <summary>
		/// Checks the current config database first, then whether a V8 config database exists, and
		/// only then runs the parallel probes. Each early exit returns a partially filled result
		/// whose unset flags keep their default values.
		/// </summary>
		public ProfileMigrationSupport GetV8ProfileMigrationStatus()
		{
			try
			{

				// Trailing separators are trimmed before these folders are passed to Path.Combine
				// and to the probes, so both are handled in the same form.
				string profileFolderV8 = profileFolderProvider.ProfileFolderParentV8.RemoveFinalSlashFromPath();
				string profileFolder = profileFolderProvider.ProfileFolderParent.RemoveFinalSlashFromPath();

				// Gets the untrimmed parent. This call can block for up to five minutes while it
				// polls for the database and its table.
				if (!IsConfigDatabaseConfigured(profileFolderProvider.ProfileFolderParent))
				{
					return new ProfileMigrationSupport()
					{
						V9ConfigDatabaseConfigured = false
					};
				}

				Tracer.Trace($"Starting process to check if the profile folder at '{profileFolderV8}' is v8 and is supported", this);


				string configFilePath = Path.Combine(profileFolderV8, FileAndFolderNames.ProfileFolderConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath);

				// Runs before the V8 existence check so that the "v8 profile not found" result can
				// still report whether the current profile was already migrated.
				bool profileAlreadyMigrated = IsProfileAlreadyMigrated(profileFolder);


				// Without the V8 config database there is nothing to migrate, so the remaining
				// probes are skipped.
				if (!File.Exists(configFilePath))
				{
					Tracer.Trace("v8 profile not found", this);
					return new ProfileMigrationSupport()
					{
						ProfileAlreadyMigrated = profileAlreadyMigrated,
						IsV8ProfileSupported = false,
						ShowMigration = false,
						HasV8Running = false,
						V9ConfigDatabaseConfigured = true
					};
				}


				bool hasV8Running = false;
				// A failure to query the service is only traced, and hasV8Running stays false.
				try
				{
					 hasV8Running = windowsServiceProvider.IsServiceRunning("Lannoto.UI.Service.exe");
				}
				catch
				{
					Tracer.Trace("Checking if Agent Is running Failed", this);
				}

				// The four probes run concurrently. If any task throws, Task.WaitAll raises an
				// AggregateException that the outer catch turns into the fallback result.
				Task<bool> hasEnoughSpaceTask = Task<bool>.Factory.StartNew(()
					=> HasEnoughSpaceAvailableOnDisk(profileFolderV8));

				Task<bool> alreadyConfigured = Task<bool>.Factory.StartNew(()
					=> IsAlreadyConfigured(profileFolder));

				// Receives the current profile folder because the V8 database is copied into that
				// profile's temp folder before it is inspected.
				Task<bool> v8ProfileConfigTask =
				Task<bool>.Factory.StartNew(()
					=> IsV8ProfileSupported(profileFolder, configFilePath));

				Task<bool> showMigrationTask =
					Task<bool>.Factory.StartNew(() => IsV8StillConfigured());
				Task.WaitAll(hasEnoughSpaceTask, v8ProfileConfigTask, alreadyConfigured, showMigrationTask);


				// Built from the Program Files folder on every call and returned as-is. The file
				// is not checked for existence.
				string possibleUIPath = Path.Combine(new string[] {
					Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Lannoto",
					"Lannoto Backup", "ManagementTools", "Lannoto.ManagementConsole.exe"});

				return
					new ProfileMigrationSupport()
					{
						IsV8ProfileSupported = v8ProfileConfigTask.Result,
						HasEnoughSpace = hasEnoughSpaceTask.Result,
						ProfileAlreadyMigrated = profileAlreadyMigrated,
						V9AlreadyConfigured = alreadyConfigured.Result,
						V8UiPath = possibleUIPath,
						ShowMigration = showMigrationTask.Result,
						HasV8Running = hasV8Running,
						V9ConfigDatabaseConfigured = true
					};
			}
			catch (Exception ex)
			{
				Tracer.Trace($"Exception occurred while getting v8 profile migration status", ex, this);
				// Whatever step raised the exception, this result reports the configured database
				// as present and the profile as unsupported.
				return new ProfileMigrationSupport()
				{ IsV8ProfileSupported = false, V9ConfigDatabaseConfigured = true, HasV8Running = false };
			}
		}

		/// <summary>
		/// Works on a copy so that the V8 database file itself is never opened. The copy is written
		/// to the current profile's temp folder with a "v8_" prefix, overwriting any earlier copy.
		/// Support means DatabaseHelper finds ReplicationDataPort in BackupLocation.
		/// </summary>
		private bool IsV8ProfileSupported(string profileFolder, string configFilePath)
		{
			string tempPath = Path.Combine(profileFolder, FileAndFolderNames.ProfileFolderTempFolder);
			string tempConfigFilePath = Path.Combine(tempPath, "v8_" + FileAndFolderNames.ProfileFolderConfigDatabasePath);
			Tracer.Trace($"Temporarily copying config database from '{configFilePath}' to '{tempConfigFilePath}'", this);
			// CreateDirectory does nothing if the temp folder already exists, so this is safe to
			// repeat before File.Copy.
			Directory.CreateDirectory(tempPath);
			File.Copy(configFilePath, tempConfigFilePath, true);

			Tracer.Trace($"Opening and reading database temp config database", this);
			bool result = DatabaseHelper.CheckIfColumnNameExists(tempConfigFilePath, "BackupLocation", "ReplicationDataPort");
			Tracer.Trace($"IsV8ProfileSupported result: {result}", this);

			Tracer.Trace($"Deleting temporary config file copied earlier at {tempConfigFilePath}", this);
			File.Delete(tempConfigFilePath);
			return result;
		}

		/// <summary>
		/// Reads the flag from the current profile's config database, not the V8 one.
		/// </summary>
		private bool IsProfileAlreadyMigrated(string profileFolder)
		{
			Tracer.Trace("Checking if V9 Profile is already migrated", this);
			bool result = DatabaseHelper.IsProfileAlreadyMigrated(Path.Combine(profileFolder, FileAndFolderNames.ProfileFolderConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath));
			Tracer.Trace($"V9 Profile is already migrated result: {result}", this);
			return result;
		}

		private bool IsAlreadyConfigured(string profileFolder)
		{
			Tracer.Trace("Checking if V9 Profile is already configured", this);
			bool result = DatabaseHelper.IsAlreadyConfigured(Path.Combine(profileFolder, FileAndFolderNames.ProfileFolderConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath));
			Tracer.Trace($"V9 Profile is already configured result: {result}", this);
			return result;
		}

		/// <summary>
		/// Public counterpart that takes the database path straight from the folder provider
		/// instead of building it from a parent folder.
		/// </summary>
		public bool IsHostAlreadyConfigured()
		{
			Tracer.Trace("Checking if V9 Profile is already configured", this);
			bool result = DatabaseHelper.IsLocalHostAlreadyConfigured(profileFolderProvider.ConfigDatabasePath);
			Tracer.Trace($"V9 Profile has host already configured: {result}", this);
			return result;
		}

		/// <summary>
		/// Unlike the other checks, reads the V8 virtual machine summary file under
		/// BackupData\Summary rather than a config database.
		/// </summary>
		private bool IsV8StillConfigured()
		{
			Tracer.Trace("Checking if V9 Profile is already configured", this);
			bool result = DatabaseHelper.IsStillConfigured(Path.Combine(profileFolderProvider.ProfileFolderParentV8.RemoveFinalSlashFromPath(), "BackupData\\Summary\\VirtualMachineSummary.dat"));
			Tracer.Trace($"Is V8 StillConfigured result: {result}", this);
			return result;
		}

		/// <summary>
		/// Returns whether all V8 OBS profile flags are suitable for migration
		/// </summary>
		public ProfileMigrationSupport GetOBSV8ProfileMigrationStatus()
		{
			try
			{
				// Uses the Aos parent folders instead of the profile parents. Otherwise it follows
				// the same trim-and-check pattern as GetV8ProfileMigrationStatus.
				string aosProfileFolderV8 = profileFolderProvider.AosFolderParentV8.RemoveFinalSlashFromPath();
				string aosProfileFolder = profileFolderProvider.AosFolderParent.RemoveFinalSlashFromPath();
				if (!IsConfigDatabaseConfigured(profileFolderProvider.AosFolderParent))
				{
					return new ProfileMigrationSupport()
					{
						V9ConfigDatabaseConfigured = false
					};
				}
				Tracer.Trace($"Starting process to check if the OBS profile folder at '{aosProfileFolderV8}' is v8 and is supported", this);
				// Four probes run in parallel. The same WaitAll exception path as the profile
				// method leads to the catch below.
				Task<bool> isOBSVersion8Task = Task<bool>.Factory.StartNew(() => IsOBSVersion8(aosProfileFolderV8));
				Task<ObsProfileFlagStates> obsProfileFlagStatesTask = Task<ObsProfileFlagStates>
					.Factory.StartNew(() => GetOBSProfileFlagStates(aosProfileFolder));
				Task<bool> isAosConnectedToCMCTask = Task<bool>.Factory.StartNew(() => IsAosConnectedToCMC(aosProfileFolderV8, aosProfileFolder));
				Task<bool> hasEnoughSpaceTask = Task<bool>.Factory.StartNew(() => HasEnoughSpaceAvailableOnDisk(aosProfileFolderV8));
				Task.WaitAll(isOBSVersion8Task, obsProfileFlagStatesTask, isAosConnectedToCMCTask, hasEnoughSpaceTask);
				bool isVersion8 = isOBSVersion8Task.Result;
				var obsFlagStates = obsProfileFlagStatesTask.Result;
				bool isAosConnectedToCMC = isAosConnectedToCMCTask.Result;
				// A profile is supported only when the service and files look like version 8 and
				// the current profile is not flagged to be configured from scratch.
				bool isV8ProfileSupported = isVersion8 && !obsFlagStates.IsConfigureProfileFromScratch;
				Tracer.Trace($"IsV8ProfileSupported Result: {isV8ProfileSupported}", this);
				return
					new ProfileMigrationSupport()
					{
						IsV8ProfileSupported = isV8ProfileSupported,
						IsOBSConnectedToCMC = isAosConnectedToCMC,
						HasEnoughSpace = hasEnoughSpaceTask.Result,
						ProfileAlreadyMigrated = obsFlagStates.IsProfileAlreadyMigrated,
						// because of the early return we know this is
						// always true
						V9ConfigDatabaseConfigured = true
					};
			}
			catch (Exception ex)
			{
				Tracer.Trace($"Exception occurred while getting v8 profile migration status", ex, this);
				return new ProfileMigrationSupport()
				{ IsV8ProfileSupported = false, V9ConfigDatabaseConfigured = true };
			}
		}

		private bool IsOBSVersion8(string aosProfileFolderV8)
		{
			var serviceName = "Lannoto.OffsiteServer.Service.exe";
			Tracer.Trace("Retrieving service executable path of " + serviceName, this);
			var exePath = windowsServiceProvider.GetServiceExecutablePath(serviceName);
			// FileVersion can be null for an executable without version info. StartsWith on null
			// then throws, which reaches the caller's catch through WaitAll.
			var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).FileVersion;
			Tracer.Trace("Retrieved file version of service executable file was " + version, this);
			string obsDatabasePath = Path.Combine(aosProfileFolderV8, FileAndFolderNames.ProfileFolderConfigDataFolder,
				FileAndFolderNames.ProfileFolderConfigDatabasePath);
			bool obsOpControllersPathExists = Directory.Exists(Path.Combine(aosProfileFolderV8, FileAndFolderNames.ProfileFolderLogFolderParent,
				FileAndFolderNames.OperationControllerLogs));
			bool obsDatabaseFilePathExists = File.Exists(obsDatabasePath);
			bool versionStartsWith8 = version.StartsWith("8");
			Tracer.Trace($"obsOpControllersPathExists result: {obsOpControllersPathExists}", this);
			Tracer.Trace($"obsDatabaseFilePathExists result: {obsDatabaseFilePathExists}", this);
			Tracer.Trace($"versionStartsWith8 result: {versionStartsWith8}", this);
			bool isOBSVersion8 = versionStartsWith8 && obsDatabaseFilePathExists && obsOpControllersPathExists;
			Tracer.Trace($"IsOBSVersion8 result: {isOBSVersion8}", this);
			return isOBSVersion8;
		}
		/// <summary>
		/// Both returned flags come from one read of the current Aos profile's config database.
		/// </summary>
		private ObsProfileFlagStates GetOBSProfileFlagStates(string aosProfileFolder)
		{
			Tracer.Trace("Retrieving OBS Profile Flag States", this);
			ObsProfileFlagStates obsProfileFlagStates = DatabaseHelper.OBSProfileFlagStates(Path.Combine(aosProfileFolder,
				FileAndFolderNames.ProfileFolderConfigDataFolder,
				FileAndFolderNames.ProfileFolderConfigDatabasePath));
			Tracer.Trace($"V9 Profile is already migrated result: {obsProfileFlagStates.IsProfileAlreadyMigrated}", this);
			Tracer.Trace($"V9 Profile marked as Configure from scratch result: {obsProfileFlagStates.IsConfigureProfileFromScratch}", this);
			return obsProfileFlagStates;
		}
		/// <summary>
		/// Returns whether (V8 or V9) OBS is connected to CMC.
		/// </summary>
		private bool IsAosConnectedToCMC(string aosProfileFolderV8, string obsProfileFolder)
		{
			// True if the CMC login details file exists under the Tokens folder of either the V8
			// or the current folder. Both files are always checked so that each result can be
			// traced.
			Tracer.Trace("Checking if OBS is connected to CMC", this);
			bool result1 = File.Exists(Path.Combine(aosProfileFolderV8, FileAndFolderNames.ProfileFolderTokensFolderParent,
				FileAndFolderNames.AosProfileFolderCmcLoginDetailsPath));
			bool result2 = File.Exists(Path.Combine(obsProfileFolder, FileAndFolderNames.ProfileFolderTokensFolderParent,
				FileAndFolderNames.AosProfileFolderCmcLoginDetailsPath));
			Tracer.Trace($"Is OBS v8 Connected to CMC result: {result1}", this);
			Tracer.Trace($"Is OBS v9 Connected to CMC result: {result2}", this);
			return result1 || result2;
		}

		/// <summary>
		/// Estimates the copy size by recursively summing file lengths in five fixed subfolders of
		/// sourcePath. Missing folders add zero. The check requires free space strictly greater
		/// than twice that sum: 12 GB of files needs more than 24 GB free. With no folders present
		/// the total is 0, so any positive free space passes.
		/// </summary>
		private bool HasEnoughSpaceAvailableOnDisk(string sourcePath)
		{

			string[] folders = new[] { "BackupData", "Config", "Installers", "Tokens", "MSP" };
			long totalSize = 0;
			foreach (var folder in folders)
			{
				DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(sourcePath, folder));
				if (dirInfo.Exists)
				{
					totalSize += dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
				}

			}
			// Free space is measured on the drive that holds the source, taken from its path root
			// (for example "D:\"). AvailableFreeSpace is the space available to the current user.
			DriveInfo info = new DriveInfo(Path.GetPathRoot(sourcePath));

			bool result = info.AvailableFreeSpace > (totalSize * 2);
			Tracer.Trace($"HasEnoughSpaceAvailableOnDisk result: {result}", this);
			return result;
		}

		/// <summary>
		/// Polls in two phases under one five-minute deadline. First it checks every 5 seconds for
		/// the database file, then every second for the schema table in sqlite_master. Time spent
		/// in the first phase reduces what is left for the second.
		/// </summary>
		private bool IsConfigDatabaseConfigured(string profileFolderParent)
		{
			string configDbPath = Path.Combine(profileFolderParent,
				FileAndFolderNames.ProfileFolderConfigDataFolder,
				FileAndFolderNames.ProfileFolderConfigDatabasePath);

			Lannoto.Common.Core.Deadline deathClock = new Lannoto.Common.Core.Deadline(TimeSpan.FromMinutes(5));

			Tracer.Debug("Searching for config database at " + configDbPath, this);
			bool configFound = false;
			bool tableFound = false;

			// Do-while runs the check at least once even if the deadline has already passed. It
			// repeats while SleepAtMost returns true and the file is still missing.
			do
			{
				configFound = File.Exists(configDbPath);
				Tracer.Debug($"Config Found: {configFound}", this);

			} while (deathClock.SleepAtMost(TimeSpan.FromSeconds(5)) && !configFound);
			// Runs even when the file was never found. The result is false unless both phases
			// succeed.
			do
			{
				// The table name is interpolated from Schema's Global.TableName, a constant of the
				// config schema, and is not a parameter.
				string commandText = $"SELECT 1 FROM sqlite_master WHERE tbl_name = '{Global.TableName}' AND type = 'table'";
				using (var connection = DatabaseHelper.GetDatabaseContext(configDbPath, true))
				using (var command = connection.CreateCommand())
				{
					command.CommandText = commandText;

					using (var reader = command.ExecuteReader())
					{
						// Any returned row means the table exists. An empty result leaves
						// tableFound false and the loop retries.
						tableFound = reader.Read();
					}
				}
				Tracer.Debug($"Schema created: {tableFound}", this);
			} while (deathClock.SleepAtMost(TimeSpan.FromSeconds(1)) && !tableFound);

			Tracer.Debug($"Config database setup: {configFound && tableFound}", this);
			return configFound && tableFound;
		}


		/// <summary>
		/// Both the executable and the batch file are resolved next to the running assembly. If the
		/// executable is missing, an empty string is returned. Otherwise the batch path is returned
		/// on both branches, although the file is written only when fromUI is true. Errors are
		/// traced and rethrown.
		/// </summary>
		public string LaunchProfileMigratorExe(ProfileMigratorStarter starter, bool fromUI = false)
		{
			try
			{
				Tracer.Trace("Constructing process which starts the Profile Migrator exe", this);
				// The starter's enum name forms part of the batch file name, so each starter
				// writes its own file.
				string batchFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
					$"vmb_{starter}.bat");
				string profileMigratorExePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
					"Lannoto.Apps.ProfileMigrator.exe");
				if (!File.Exists(profileMigratorExePath))
				{
					return string.Empty;
				}
				if (!fromUI)
				{
					Tracer.Trace("Starting profile migrator exe", this);
					// The starter is passed as its integer value, the same argument the batch
					// command uses.
					System.Diagnostics.Process.Start(profileMigratorExePath, $"{(int)starter}");
				}
				else
				{
					// The batch command names the executable without a directory, so it resolves
					// against the working directory in which the batch runs. Any existing file is
					// overwritten.
					File.WriteAllText(batchFilePath, $"cmd.exe /C \"Lannoto.Apps.ProfileMigrator.exe\" {(int)starter}");
				}
				return batchFilePath;
			}
			catch (Exception ex)
			{
				Tracer.Trace($"An error occurred on LaunchProfileMigratorExe", ex, this);
				throw;
			}
		}

		/// <summary>
		/// Returns null, not an empty list, when either V8 file is missing. Otherwise it joins the
		/// summary file with the attached config file and returns only VMs that have a non-empty
		/// primary backup pool, ordered by host name and then VM name.
		/// </summary>
		public List<VirtualMachineMigratable> GetConfiguredV8VirtualMachines()
		{
			string v8ConfigDbPath = Path.Combine(profileFolderProvider.ProfileFolderParentV8, @"Config\ConfigData.dat");
			string v8SummaryDbPath = Path.Combine(profileFolderProvider.ProfileFolderParentV8, @"BackupData\Summary\VirtualMachineSummary.dat");

			if (!File.Exists(v8ConfigDbPath) || !File.Exists(v8SummaryDbPath))
			{
				return null;
			}

			List<VirtualMachineMigratable> results = new List<VirtualMachineMigratable>();

			using (var connection = DatabaseHelper.GetDatabaseContext(v8SummaryDbPath, true))
			using (var attachCommand = connection.CreateCommand())
			using (var command = connection.CreateCommand())
			{
				// The config file is attached under the alias "config" with a bound parameter. The
				// query below refers to it as config.VirtualMachine.
				attachCommand.CommandText = "ATTACH @configPath as config;";
				IDbDataParameter configPathParameter = attachCommand.CreateParameter();
				configPathParameter.ParameterName = "@configPath";
				configPathParameter.Value = v8ConfigDbPath;
				attachCommand.Parameters.Add(configPathParameter);
				attachCommand.ExecuteNonQuery();

				command.CommandText =
					@"SELECT vms.ClusterId, vms.HostId, vms.HostType, vms.HostName, vms.HostLabel, vms.HostAddress, vms.VirtualMachineId, vms.VirtualMachineName, vms.VirtualMachineSystemId, vms.VirtualMachineType,
					LastAttemptedBackupTotalVmSourceSize,
					LastAttemptedBackupLocation,
					FirstOffsiteBackupLocationPoolId,
					SecondOffsiteBackupLocationPoolId, PrimaryBackupLocationPoolFk
					FROM VirtualMachineSummary as vms INNER JOIN config.VirtualMachine as VM ON (vms.VirtualMachineId = VM.VirtualMachineId) WHERE VM.PrimaryBackupLocationPoolFk IS NOT NULL AND VM.PrimaryBackupLocationPoolFk <> '' ORDER BY vms.HostName, vms.VirtualMachineName";

				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// GetString throws on NULL, so the host and VM identity columns must be
						// non-null. Nullable columns are mapped explicitly: a missing primary pool
						// becomes empty, a missing size becomes 0, and missing offsite pools stay
						// null.
						VirtualMachineMigratable vm = new VirtualMachineMigratable()
						{
							ClusterId = reader["ClusterId"].ToString(),
							HostId = reader.GetString(reader.GetOrdinal("HostId")),
							HostType = Convert.ToInt16(reader["HostType"]),
							HostName = reader.GetString(reader.GetOrdinal("HostName")),
							HostLabel = reader.GetString(reader.GetOrdinal("HostLabel")),
							HostAddress = reader.GetString(reader.GetOrdinal("HostAddress")),
							VirtualMachineId = reader.GetString(reader.GetOrdinal("VirtualMachineId")),
							VirtualMachineName = reader.GetString(reader.GetOrdinal("VirtualMachineName")),
							VirtualMachineSystemId = reader.GetString(reader.GetOrdinal("VirtualMachineSystemId")),
							VirtualMachineType = Convert.ToInt16(reader["VirtualMachineType"]),
							PrimaryBackupLocation = reader["PrimaryBackupLocationPoolFk"] is DBNull ? string.Empty : reader["PrimaryBackupLocationPoolFk"].ToString() ,
							VmSourceSize = reader["LastAttemptedBackupTotalVmSourceSize"] is DBNull ? 0 : Convert.ToInt64(reader["LastAttemptedBackupTotalVmSourceSize"]),
							FirstOffsiteBackupLocationPoolId = reader["FirstOffsiteBackupLocationPoolId"] is DBNull ? null : reader["FirstOffsiteBackupLocationPoolId"].ToString() ,
							SecondOffsiteBackupLocationPoolId = reader["SecondOffsiteBackupLocationPoolId"] is DBNull ? null : reader["SecondOffsiteBackupLocationPoolId"].ToString()
						};
						results.Add(vm);
					}
				}
			}
			return results;
		}

		/// <summary>
		/// Lists V8 VMs that already appear in the current summary database. A VM counts when its
		/// ClusterId equals a MigratedClusterId recorded in InfrastructureSummary and its
		/// VirtualMachineSystemId matches. Returns null when either file is missing.
		/// </summary>
		public List<ConflictedVirtualMachine> GetConflictedVirtualMachines()
		{
			string v9SummaryDatabasePath = profileFolderProvider.VirtualMachineSummaryDatabasePath;
			string v8SummaryDbPath = Path.Combine(profileFolderProvider.ProfileFolderParentV8, @"BackupData\Summary\VirtualMachineSummary.dat");

			if (!File.Exists(v9SummaryDatabasePath) || !File.Exists(v8SummaryDbPath))
			{
				return null;
			}
			List<ConflictedVirtualMachine> results = new List<ConflictedVirtualMachine>();

			using (var connection = DatabaseHelper.GetDatabaseContext(v8SummaryDbPath, true))
			using (var attachCommand = connection.CreateCommand())
			using (var command = connection.CreateCommand())
			{
				// The current summary file is attached as "v9". The query then joins its
				// VirtualMachineSummary to InfrastructureSummary on both ClusterId and HostId.
				attachCommand.CommandText = "ATTACH @summaryPath as v9;";
				IDbDataParameter summaryPathParameter = attachCommand.CreateParameter();
				summaryPathParameter.ParameterName = "@summaryPath";
				summaryPathParameter.Value = v9SummaryDatabasePath;
				attachCommand.Parameters.Add(summaryPathParameter);
				attachCommand.ExecuteNonQuery();

				command.CommandText =
					@"SELECT vm.VirtualMachineName , vm.VirtualMachineSystemId, vm.ClusterId
					FROM VirtualMachineSummary as vm INNER JOIN 
					(
					Select VirtualMachineSummary.ClusterId, VirtualMachineSystemId, MigratedClusterId
					FROM v9.VirtualMachineSummary 
					INNER JOIN v9.InfrastructureSummary  ON (v9.VirtualMachineSummary.ClusterId = v9.InfrastructureSummary.ClusterId AND v9.VirtualMachineSummary.HostId = v9.InfrastructureSummary.HostId)
					) as attached
					on (
					vm.ClusterId = attached.MigratedClusterId AND vm.VirtualMachineSystemId = attached.VirtualMachineSystemId
					)";

				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						ConflictedVirtualMachine vm = new ConflictedVirtualMachine();
						vm.Name = reader.GetString(reader.GetOrdinal("VirtualMachineName"));
						vm.ClusterId = reader.GetString(reader.GetOrdinal("ClusterId"));
						vm.VirtualMachineSystemId = reader.GetString(reader.GetOrdinal("VirtualMachineSystemId"));
						results.Add(vm);
					}
				}
			}
			return results;
		}

		/// <summary>
		/// Unlike the VM queries, this does not check that the file exists before opening it. Each
		/// row is a location joined to its pool. The credential join is a LEFT JOIN, so Username
		/// can be NULL.
		/// </summary>
		public List<BackupLocationStatistics> GetBackupLocations()
		{
			string v8ConfigDbPath = Path.Combine(profileFolderProvider.ProfileFolderParentV8.RemoveFinalSlashFromPath(), @"Config\ConfigData.dat");

			List<BackupLocationStatistics> results = new List<BackupLocationStatistics>();

			using (var connection = DatabaseHelper.GetDatabaseContext(v8ConfigDbPath, true))
			using (var command = connection.CreateCommand())
			{
				command.CommandText =
					"SELECT BackupLocationPoolId, Label, IsPrimary, IsDefault, IsCMCManaged, OffsiteServerId, BackupLocationId, Description, DeviceId, Directory, UncPath, LocationType, Size, ServerAddress, VolumeName, Username, ServerType FROM BackupLocationPool INNER JOIN BackupLocation ON BackupLocationPool.BackupLocationPoolId = BackupLocation.BackupLocationPoolFk LEFT JOIN Credential on Credential.CredentialId = BackupLocation.CredentialFk";

				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						LocationType locationType;
						// The TryParse result is ignored. An unparseable value leaves locationType
						// at the enum's default value, which then selects the matching switch
						// case.
						Enum.TryParse(reader["LocationType"].ToString(), out locationType);
						BackupLocationStatistics location = new BackupLocationStatistics()
						{
							PoolId = reader["BackupLocationPoolId"].ToString(),
							IsDriveLocation = string.Equals(reader["Label"]?.ToString(), "Rotation", StringComparison.OrdinalIgnoreCase),
							IsPrimary = Convert.ToBoolean(reader["IsPrimary"]),
							IsDefault = reader["IsDefault"] is DBNull ? false : Convert.ToBoolean(reader["IsDefault"]),
							IsCMCManaged = reader["IsCMCManaged"] is DBNull ? false : Convert.ToBoolean(reader["IsCMCManaged"]),
							LocationId = reader["BackupLocationId"].ToString(),
							LocationType = locationType,
							LocationSize = reader["Size"] is DBNull? 1: Convert.ToInt64(reader["Size"])
						};
						// Each location type takes its display name from a different column. Types
						// not listed here leave LocationName unset.
						switch (locationType)
						{
							case LocationType.FixedDrive:
								location.LocationName = reader["Description"].ToString();
								if (string.IsNullOrWhiteSpace(location.LocationName))
								{
									string deviceId = reader["DeviceId"].ToString();
									string directory = reader["Directory"].ToString();
									// The separator is added so that "E:" and "Backups" combine to
									// "E:\Backups". Without it Path.Combine would produce the
									// drive-relative "E:Backups".
									if (!deviceId.EndsWith(Path.DirectorySeparatorChar.ToString()))
									{
										deviceId += Path.DirectorySeparatorChar.ToString();
									}
									location.LocationName = Path.Combine(deviceId, directory);
								}
								break;
							case LocationType.Unc:
								location.LocationName = reader["UncPath"].ToString();
								break;
							case LocationType.LannotoServer:
								location.LocationName = reader["ServerAddress"].ToString();
								location.Username = reader["Username"] is DBNull ? string.Empty : reader["Username"].ToString();
								break;

							case LocationType.AzureBlob:
								location.LocationName = "Azure Storage Account";
								location.Username = reader["Username"] is DBNull ? string.Empty : reader["Username"].ToString();
								break;

							case LocationType.S3:
								// Enum.Parse throws on an empty or unknown ServerType, which
								// aborts the whole method. S3 types other than these two leave
								// LocationName unset.
								switch ((Store.Contracts.S3BackupLocationType)Enum.Parse(typeof(Store.Contracts.S3BackupLocationType), reader["ServerType"].ToString()))
								{
									case Store.Contracts.S3BackupLocationType.AmazonS3: location.LocationName = "Amazon S3"; break;
									case Store.Contracts.S3BackupLocationType.Wasabi: location.LocationName = "Wasabi"; break;
								}
								location.Username = reader["VolumeName"].ToString();
								break;
						}
						results.Add(location);
					}
				}
			}

			// Enrichment runs in parallel, and each iteration writes only to its own location
			// object. A failure on one location is traced and leaves that entry with its database
			// values and ShowStorageStatistics false.
			System.Threading.Tasks.Parallel.ForEach(results, (location) =>
			{
				try
				{
					if (location.LocationType == LocationType.FixedDrive || location.LocationType == LocationType.Unc)
					{
						// Network paths are measured through NetworkUtil because DriveInfo is used
						// only for local locations. The return skips the local branch.
						if (Base.IO.Paths.BasicPathOps.IsNetworkLocation(location.LocationName))
						{
							NetworkUtil.GetUncDriveSizes(location.LocationName, out long locationSize, out long freeSpace);
							location.LocationSize = locationSize;
							location.FreeSpace = freeSpace;
							// Both sizes are taken by FolderOp.GetSize, each with a different name
							// pattern.
							location.BackupData = Base.IO.FolderOp.GetSize(location.LocationName, new List<string>() { ".*VMB9.{0,}" });
							location.BackupDataV9 = Base.IO.FolderOp.GetSize(location.LocationName, new List<string>() { ".*LannotoV7.{0,}" });
							location.ShowStorageStatistics = true;
							return;
						}

						// Local locations read TotalSize and TotalFreeSpace from the drive named
						// by the location path.
						DriveInfo info = new DriveInfo(location.LocationName);
						location.LocationSize = info.TotalSize;
						location.FreeSpace = info.TotalFreeSpace;
						location.BackupData = Base.IO.FolderOp.GetSize(location.LocationName, new List<string>() { ".*VMB9.{0,}" });
						location.BackupDataV9 = Base.IO.FolderOp.GetSize(location.LocationName, new List<string>() { ".*LannotoV7.{0,}" });
						location.ShowStorageStatistics = true;
					}

				}
				catch (Exception ex)
				{
					Tracer.Trace("Getting Folder Size Issues", ex, this);
				}
			});

			return results;
		}

		/// <summary>
		/// Removes every migratable VM whose ClusterId and VirtualMachineSystemId both match a
		/// conflicted entry. If either list is null or empty, the input list is returned unchanged,
		/// so null passes through as null.
		/// </summary>
		public List<VirtualMachineMigratable> FilterOutConflictedVMs(List<ConflictedVirtualMachine> conflictedVms, List<VirtualMachineMigratable> migratableVms)
		{
			if (migratableVms != null && migratableVms.Count > 0 && conflictedVms != null && conflictedVms.Count > 0)
			{
				// Each VM is compared with the whole conflict list, so the cost grows with the
				// product of the two list sizes. A new list is returned only on this path.
				migratableVms = migratableVms.Where(configuredV8Vm => !conflictedVms.Any(conflictedVm => (conflictedVm.ClusterId == configuredV8Vm.ClusterId && conflictedVm.VirtualMachineSystemId == configuredV8Vm.VirtualMachineSystemId))).ToList();
			}
			return migratableVms;
		}
	}
}
