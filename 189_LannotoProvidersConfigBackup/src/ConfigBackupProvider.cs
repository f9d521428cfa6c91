/*
 * Backs up and restores a set of configuration files by building a file list, a shared parameter
 * object and an ordered list of task objects, then running each task in turn against those
 * parameters. A source backup packs local files into an archive and returns its checksum and name.
 * A destination backup downloads or prepares that archive and files it under a backup location's
 * ConfigBackup folder. RestoreConfig stops the listed Windows services, fetches an archive by
 * version, copies its files back into the profile folder and restarts the services. Versions are
 * read back from archive file names, and installations from folder names under ConfigBackup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Constants;
using Lannoto.Providers.Config.Backup.BackupTasks;
using Lannoto.Providers.Config.Backup.Files;
using Lannoto.Providers.Config.Backup.RestoreTasks;
using Lannoto.Providers.Config.Backup.TaskParams;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Config.Backup
{
    /// <summary>
    /// Holds only the injected readonly dependencies, so every public call builds its own task list
    /// and parameter object and shares no state with other calls.
    /// </summary>
    public class ConfigBackupProvider : IConfigBackupProvider, IConfigRestoreProvider
    {
        public ConfigBackupProvider(IProfileFolderProvider profileFolderProvider, IBackupPathProviderV7 backupPathProviderV7, IWindowsServiceProvider windowsServiceProvider, IDatabase database, IBackupLocationPoolManager backupLocationPoolManager, ILogProvider logProvider)
        {
            this.profileFolderProvider = profileFolderProvider;
            this.backupPathProviderV7 = backupPathProviderV7;
            this.windowsServiceProvider = windowsServiceProvider;
            this.database = database;
            this.backupLocationPoolManager = backupLocationPoolManager;
            // A null logger becomes a BlankLogProvider so every later Trace call can run without a
            // null check; the other dependencies are stored as given, unchecked.
            this.logProvider = (logProvider == null) ? new BlankLogProvider() : logProvider;
        }

        /// <summary>
        /// Builds paths only, without testing that they exist. The four database files always come
        /// first. AOS adds five cloud and connection files, otherwise two summary and chart files
        /// are added. The dedup flag adds one tracked-blocks file, and all option and override
        /// files come last. Example: a non-AOS call with the flag true and empty option folders
        /// gives 4 + 2 + 1 = 7 files.
        /// </summary>
        private List<IConfigFile> GetConfigFilesAtSource(bool restoreDedupServiceConfiguration, bool isAosBackup = false)
        {
            var configFiles = new List<IConfigFile>();

            configFiles.Add(new ConfigDatFile(this.profileFolderProvider.ConfigDatabasePath));
            configFiles.Add(new ErrorsDatFile(this.profileFolderProvider.ErrorHistoryDatabasePath));
            configFiles.Add(new JobHistoryDatFile(this.profileFolderProvider.JobHistoryDatabasePath));
            configFiles.Add(new ReplicationSummaryDatFile(this.profileFolderProvider.ReplicationSummaryDatabasePath));
            if (isAosBackup)
            {
                configFiles.Add(new ReplicationServerIdFile(Paths.Combine(this.profileFolderProvider.ConfigDataFolder, "ReplicationServerId.txt")));
                configFiles.Add(new CloudData1File(Path.Combine(this.profileFolderProvider.ConnectorFolderParent, Lannoto.Resources.Strings.FileAndFolderNames.ConnectorOffsiteServerFolder, "Cache", "CloudData1.dat")));
                configFiles.Add(new CmcData1File(this.profileFolderProvider.AosCmcPkiPath));
                configFiles.Add(new CmcData2File(this.profileFolderProvider.AosCmcLoginDetails));
                configFiles.Add(new ConnectionManagerFile(this.profileFolderProvider.AosCmcConnectionManagerPath));
            }
            else
            {
                configFiles.Add(new VmSummaryDatFile(this.profileFolderProvider.VirtualMachineSummaryDatabasePath));
                configFiles.Add(new ChartsDatFile(this.profileFolderProvider.ChartDatabasePath));
            }
            if (restoreDedupServiceConfiguration)
            {
                // The tracked-blocks file sits in the dedup service folder, not the profile
                // folder, so restore parameters carry ProfileFolderDedupServiceParent separately.
                string filePath = Paths.Combine(this.profileFolderProvider.DedupServiceFolderParent, TaskParams.Constants.TrackedBlocksDetailsFileName);
                configFiles.Add(new TrackedBlocksDetailsFile(filePath));
            }
            configFiles.AddRange(this.GetAllOptionsAndOverrideFiles());

            foreach (var configFile in configFiles)
            {
                // Each file's full name is traced so a log shows exactly which files a run picked
                // up.
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "File: " + configFile.FullFileName);
            }

            return configFiles;
        }

        /// <summary>
        /// Gathers files from three folders in order: the override folder,
        /// ProfileFolderParent\Options and ProfileFolderParent\StoreService\Options. A folder that
        /// does not exist adds nothing.
        /// </summary>
        private List<IConfigFile> GetAllOptionsAndOverrideFiles()
        {
            var files = new List<IConfigFile>();

            string overridePath = this.profileFolderProvider.OverrideFolderParent;
            files.AddRange(this.GetAllFilesFromPath(overridePath));

            string optionsPath = Path.Combine(this.profileFolderProvider.ProfileFolderParent, "Options");
            files.AddRange(this.GetAllFilesFromPath(optionsPath));

            var storeServicePath = Path.Combine(Path.Combine(this.profileFolderProvider.ProfileFolderParent, "StoreService"), "Options");
            files.AddRange(this.GetAllFilesFromPath(storeServicePath));

            return files;
        }

        private List<IConfigFile> GetAllFilesFromPath(string folderPath)
        {
            var configFiles = new List<IConfigFile>();

            if (Directory.Exists(folderPath))
            {
                // Directory.GetFiles without a search option lists only the top level of the
                // folder, so files in subfolders are not included.
                var configFilesPaths = Directory.GetFiles(folderPath);
                foreach (var configFilesPath in configFilesPaths)
                {
                    // Each file is wrapped with the profile folder parent as well as its own path.
                    configFiles.Add(new OptionsFile(configFilesPath, this.profileFolderProvider.ProfileFolderParent));
                }
            }
            return configFiles;
        }

        /// <summary>
        /// Source backups always pass true for the dedup flag, so the tracked-blocks file is
        /// included. The archive goes to the profile's ConfigBackupPath, and no BackupLocation or
        /// FolderName is set.
        /// </summary>
        private IConfigBackupTaskParams GetSourceBackupTaskParameters(int rolloverCount, bool isAosBackup)
        {
            return new ConfigBackupParameters
            {
                TempFolder = this.profileFolderProvider.TempFolder,
                SourceFiles = this.GetConfigFilesAtSource(true, isAosBackup),
                ArchiveFolder = this.profileFolderProvider.ConfigBackupPath,
                RolloverCount = rolloverCount,
                Database = this.database
            };
        }

        /// <summary>
        /// FolderName is the file name with "." plus the value of Paths.GetExtension removed
        /// through string.Replace, which removes every occurrence of that text in the name, not
        /// only the trailing one.
        /// </summary>
        private IConfigBackupTaskParams GetDestinationBackupTaskParameters(BackupLocation destinationBackupLocation, IConfigBackupFileDownload fileDownload, string tempFolderPath, string fileName, byte[] checksum, int rolloverCount, bool aosConfig)
        {
            return new ConfigBackupParameters
            {
                BackupLocation = destinationBackupLocation,
                TempFolder = tempFolderPath,
                FolderName = Paths.GetFileName(fileName).Replace("." + Paths.GetExtension(fileName), ""),
                SourceFiles = this.GetConfigFilesAtSource(true, aosConfig),
                ArchiveFolder = this.GetAchiveFolder(destinationBackupLocation, aosConfig),
                RolloverCount = rolloverCount,
                FileTrasfer = fileDownload,
                BakFileName = fileName,
                BakChecksum = checksum,
                BackupLocationPoolManager = backupLocationPoolManager,
                Database = this.database
            };
        }

        /// <summary>
        /// The archive path ends in ConfigBackup and then this computer's machine name. That is the
        /// machine-name level that GetAvailableConfigBackupVersions searches and
        /// GetAvailableConfigBackupInstallations lists.
        /// </summary>
        private string GetAchiveFolder(BackupLocation destinationBackupLocation, bool aosConfig)
        {
            return Paths.Combine(Paths.Combine(this.backupPathProviderV7.GetBackupFolderPath(destinationBackupLocation, true, aosConfig), "ConfigBackup"), System.Environment.MachineName);
        }

        private IEnumerable<IConfigBackupTask> GetSourceBackupTasks()
        {
            // Order matters because each task works on what the previous one left. Files are
            // copied to temp, compressed, and only then encrypted and renamed. The checksum is
            // calculated after the rename, then the file is archived and old backups are pruned
            // using RolloverCount. The temp folder is deleted last.
            var tasks = new List<IConfigBackupTask>
            {
                new CopyToTempFolderBackupTask(),
                new UnProtectAndEncryptCmcFilesTask(),
                new ProtectConfigDatBackupTask(),
                new CompressDatFilesBackupTask(),
                new EncryptZipFileBackupTask(),
                new RenameZipFileBackupTask(),
                new CalculateCheckSumBackupTask(),
                new CopyToArchiveBackupTask(),
                new DeleteOldBackupsTask(),
                new Backup.BackupTasks.DeleteBakTempFolderBackupTask(),
            };
            return tasks;
        }

        private IEnumerable<IConfigBackupTask> GetDestinationBackupTasks(bool aosConfig)
        {
            // This empty list is replaced in both branches below.
            var tasks = new List<IConfigBackupTask>();
            if (!aosConfig)
            {
                // Without AOS, the archive is downloaded to the temp folder and its checksum is
                // verified against BakChecksum before it is archived.
                tasks = new List<IConfigBackupTask>
                {
                    new PrepareBackupLocationTask(),
                    new DownloadZipToTempFolderBackupTask(),
                    new VerifyCheckSumBackupTask(),
                    new CopyToArchiveBackupTask(),
                    new DeleteOldBackupsTask(),
                    new Backup.BackupTasks.DeleteBakTempFolderBackupTask()
                };
            }
            else
            {
                // With AOS there is no download or checksum step; PrepareBackupSourceLocationTask
                // runs in their place.
                tasks = new List<IConfigBackupTask>
                {
                    new PrepareBackupLocationTask(),
                    new PrepareBackupSourceLocationTask(),
                    new CopyToArchiveBackupTask(),
                    new DeleteOldBackupsTask(),
                    new Backup.BackupTasks.DeleteBakTempFolderBackupTask()
                };
            }

            return tasks;
        }

        /// <summary>
        /// A task may replace the parameter object through ref. Later tasks in this loop see the
        /// replacement, but the caller keeps the object it passed in and reads results from that.
        /// The first failing task is logged through the provider's own logger, not the logger
        /// argument, and rethrown with its stack intact. Tasks after it, including the final
        /// temp-folder cleanup, do not run.
        /// </summary>
        private void RunTasks(IEnumerable<IConfigBackupTask> tasks, IConfigBackupTaskParams taskParams, ILogProvider logger)
        {
            foreach (var configTask in tasks)
            {
                try
                {
                    configTask.Run(ref taskParams, logger);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "EXCEPTION! Stopping tasks: ", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Never throws. Any failure comes back as a result with only ErrorMessage set, so callers
        /// must check ErrorMessage rather than catch.
        /// </summary>
        public BackupSourceReturn BackupSourceConfig(int rolloverCount = 10, bool isAosBackup = false)
        {
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Configuration source backup starting -->");

            try
            {
                var tasks = this.GetSourceBackupTasks();

                // we start by building some of the parameters the tasks will need
                // unlike the read and restore version this one just happens to be much shorter
                var taskParams = this.GetSourceBackupTaskParameters(rolloverCount, isAosBackup);

                // now we run all tasks
                RunTasks(tasks, taskParams, this.logProvider);

                // GetSourceBackupTaskParameters always creates a ConfigBackupParameters, so this
                // cast fails only if that builder changes. The checksum and name are read from the
                // object after all tasks have run.
                var cfgTaskParams = taskParams as ConfigBackupParameters;
                if (cfgTaskParams == null)
                {
                    throw new ArgumentException("no previous results");
                }
                return new BackupSourceReturn { Checksum = cfgTaskParams.BakChecksum, FileName = cfgTaskParams.BakFileName };
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "BackupConfig EXCEPTION!: ", ex);
                return new BackupSourceReturn { ErrorMessage = ex.Message };
            }
            finally
            {
                // Runs on both the success and the error path, so every call logs its end.
                this.logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Configuration source backup ended <--");
            }
        }

        /// <summary>
        /// Unlike the source backup, failures are rethrown to the caller. Tasks log to
        /// destinationLogger, while the exception here goes to the provider's logger.
        /// </summary>
        public void BackupDestinationConfig(BackupLocation destinationBackupLocation, IConfigBackupFileDownload fileDownload, ILogProvider destinationLogger, string tempFolderPath, string fileName, byte[] checksum, bool aosConfigBackup = false, int rolloverCount = 10)
        {
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Configuration destination backup starting -->");

            try
            {
                var tasks = this.GetDestinationBackupTasks(aosConfigBackup);

                // we start by building some of the parameters the tasks will need
                var taskParams = this.GetDestinationBackupTaskParameters(destinationBackupLocation, fileDownload, tempFolderPath, fileName, checksum, rolloverCount, aosConfigBackup);

                // now we run all tasks
                RunTasks(tasks, taskParams, destinationLogger);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "BackupConfig EXCEPTION!: ", ex);
                throw;
            }

            // Reached only when every task succeeded, so a failed run logs no end marker.
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Configuration destination backup ended <--");
        }

        // Restore
        private IEnumerable<IConfigBackupTask> GetRestoreTasks()
        {
            // Order matters: the archive is fetched, decrypted and uncompressed, and config.dat is
            // unprotected. The profile folder is renamed before the restored files are copied in,
            // and host IP processing runs last. False is passed to both profile-folder tasks.
            var tasks = new List<IConfigBackupTask>
            {
                new FetchBackupFromArchiveTask(),
                new DecryptBackupTask(),
                new UncompressBackupZipFileTask(),
                new UnprotectConfigDatTask(),
                new RenameProfileFolderTask(false),
                new CopyToProfileFolderTask(false),
                new ProcessHostIPAddress(),
            };
            return tasks;
        }

        /// <summary>
        /// The archive folder ends in installationName. RestoreConfig omits the last three
        /// arguments, so it uses the default name, non-AOS paths and no password.
        /// </summary>
        private ConfigRestoreParameters GetRestoreTaskParameters(BackupLocation sourceBackupLocation, DateTime versionToRestore, bool isSameHost, bool restoreDedupServiceConfiguration, string installationName = "", bool aosConfig = false, string attachConfigRestorePasswd = null)
        {
            var retVal = new ConfigRestoreParameters();
            retVal.RestoreVersion = versionToRestore;
            retVal.BackupLocation = sourceBackupLocation;
            retVal.ArchiveFolder = Paths.CombineMultiple(new[] { this.backupPathProviderV7.GetBackupFolderPath(sourceBackupLocation, true, aosConfig), "ConfigBackup", installationName });
            retVal.TempFolder = this.profileFolderProvider.TempFolder;
            retVal.SourceFiles = this.GetConfigFilesAtSource(restoreDedupServiceConfiguration, aosConfig);
            retVal.ProfileFolderParent = this.profileFolderProvider.ProfileFolderParent;
            retVal.ProfileFolderDedupServiceParent = this.profileFolderProvider.DedupServiceFolderParent;
            retVal.SameHost = isSameHost;
            retVal.Database = this.database;
            retVal.AttachConfigRestorePassword = attachConfigRestorePasswd;
            return retVal;
        }

        /// <summary>
        /// Stops the service only if it is running and passes 120000 as the timeout. Any exception
        /// is logged and swallowed, so "Stopped" is logged even when stopping failed.
        /// </summary>
        private void StopService(string serviceName)
        {
            IWindowsServiceProvider windowsServiceProvider = this.windowsServiceProvider;
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Stopping " + serviceName);
            try
            {
                if (windowsServiceProvider.IsServiceRunning(serviceName))
                {
                    windowsServiceProvider.StopService(serviceName, 120000);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), serviceName + " : " + ex.Message, ex);
            }

            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Stopped " + serviceName);
        }

        /// <summary>
        /// Mirrors StopService: starts the service only if it is not running, swallows and logs any
        /// failure, and always logs "Started".
        /// </summary>
        private void StartService(string serviceName)
        {
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Starting " + serviceName);
            IWindowsServiceProvider windowsServiceProvider = this.windowsServiceProvider;
            try
            {
                if (!windowsServiceProvider.IsServiceRunning(serviceName))
                {
                    windowsServiceProvider.StartService(serviceName, 120000);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), serviceName + " : " + ex.Message, ex);
            }
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Started " + serviceName);
        }

        /// <summary>
        /// Services are stopped before any file is touched, so the restore never overwrites files
        /// while those services run. Restore uses same-host handling as passed in and always
        /// includes the dedup tracked-blocks file.
        /// </summary>
        public void RestoreConfig(BackupLocation sourceBackupLocation, DateTime versionToRestore, bool isSameHost)
        {
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Configuration restore starting --> ");

            try
            {
                // StopService swallows its own failures, so this catch sees only errors raised
                // outside those per-service calls.
                this.StopServices();
            }
            catch (Exception ex)
            {
                var exception = new Exception("Unable to stop services", ex);
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "EXCEPTION! Aborting config restore");
                throw exception;
            }

            var success = false;
            try
            {
                var tasks = this.GetRestoreTasks();
                var taskParams = this.GetRestoreTaskParameters(sourceBackupLocation, versionToRestore, isSameHost, true);

                // this will run all tasks
                RunTasks(tasks, taskParams, this.logProvider);
                success = true;
            }
            catch (Exception ex)
            {
                var exception = new Exception("RestoreConfig exception", ex);
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "RestoreConfig EXCEPTION!: ", ex);
                // A failed task leaves the method here, so services stopped above stay stopped
                // after a failed restore.
                throw exception;
            }

            // attempt to relaunch anything that was stopped at the beginning of this
            if (success)
            {
                try
                {
                    // A failure while restarting is logged but not thrown, so the restore still
                    // counts as done for the caller.
                    this.StartServices();
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "EXCEPTION! Aborting config restore", ex);
                }
            }
            else
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Services not restarting");
            }

            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Configuration restore ended <--");
        }

        /// <summary>
        /// Reads restore points from backup file names. A name such as
        /// "VellarelConfigBackup_2020_1_2_3_4_5.bak" splits on '_' into the year, month, day, hour,
        /// minute and second at indexes 1 to 6.
        /// </summary>
        public IList<DateTime> GetAvailableConfigBackupVersions(BackupLocation sourceBackupLocation, string machineName = "", bool isAosBackup = false)
        {
            // The search path is the backup folder, then ConfigBackup, then machineName, matching
            // where BackupDestinationConfig archives.
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "-->");
            string cfgBackupSourcePath = Paths.CombineMultiple(new[]
                {
                    this.backupPathProviderV7.GetBackupFolderPath(sourceBackupLocation, true, isAosBackup), "ConfigBackup",
                    machineName
                });

            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Searching in " + cfgBackupSourcePath);

            var availableDates = new List<DateTime>();

            try
            {
                var allMachinePossibleFolderPaths = FolderSearch.GetFilePattern(cfgBackupSourcePath, "VellarelConfigBackup_*.bak").ToList();
                // Paths are sorted as strings, so dates come back in the text order of their
                // names. With unpadded numbers, month 10 sorts before month 2.
                allMachinePossibleFolderPaths.Sort();
                foreach (var allMachinePossibleFolderPath in allMachinePossibleFolderPaths)
                {
                    var fileName = Paths.GetFileName(allMachinePossibleFolderPath);
                    // Everything from the first ".bak" onward is cut off before splitting. A name
                    // with fewer than seven parts, a non-numeric part or an impossible date throws
                    // into the catch below. The catch logs a warning and returns only the dates
                    // parsed before that file, skipping the rest.
                    var d = fileName.Remove(fileName.IndexOf(".bak", 0, StringComparison.Ordinal)).Split('_');
                    availableDates.Add(new DateTime(
                        Convert.ToInt32(d[1]),
                        Convert.ToInt32(d[2]),
                        Convert.ToInt32(d[3]),
                        Convert.ToInt32(d[4]),
                        Convert.ToInt32(d[5]),
                        Convert.ToInt32(d[6])));
                }
            }
            catch (Exception ex)
            {
                logProvider.TraceWarning(this, MethodInfo.GetCurrentMethod(), ex);
            }

            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Config versions available: " + availableDates.Count);
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "<--");

            return availableDates;
        }

        /// <summary>
        /// Services are stopped one at a time in the order of LannotoServiceNames, and each failure
        /// is swallowed by StopService.
        /// </summary>
        public void StopServices()
        {
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Stopping services");

            foreach (string serviceName in ConfigBackupProvider.LannotoServiceNames)
            {
                StopService(serviceName);
            }

            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Services stopped");
        }

        /// <summary>
        /// Unlike RestoreConfig, this does not stop or start services and skips the unprotect and
        /// host IP tasks. It always treats the host as different and includes the dedup file. The
        /// dedup flag goes only to the rename and copy tasks. Task exceptions reach the caller
        /// unwrapped.
        /// </summary>
        public IConfigRestoreParams RestoreConfiguration(BackupLocation sourceBackupLocation, DateTime versionToRestore, string installationName, bool isAosBackup = false, bool dedupSerivceRestored = false, string attachConfigRestorePasswd = null)
        {
            var tasks = new List<IConfigBackupTask>
            {
                new FetchBackupFromArchiveTask(),
                new DecryptBackupTask(),
                new UncompressBackupZipFileTask(),
                new RenameProfileFolderTask(dedupSerivceRestored),
                new CopyToProfileFolderTask(dedupSerivceRestored),
            };

            var taskParams = this.GetRestoreTaskParameters(sourceBackupLocation, versionToRestore, false, true, installationName, isAosBackup, attachConfigRestorePasswd);
            // Set after the builder, which does not set this flag, so every restore through this
            // method keeps the dedup service folder.
            taskParams.KeepDedupServiceFolderIntact = true;

            // this will run all tasks
            RunTasks(tasks, taskParams, this.logProvider);
            // Returns the same object the tasks filled, so the caller can read their results.
            return taskParams;
        }

        /// <summary>
        /// Uses the same order as StopServices, not the reverse. Each failure is logged by
        /// StartService and does not stop the loop.
        /// </summary>
        public void StartServices()
        {
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Starting services");
            foreach (string serviceName in ConfigBackupProvider.LannotoServiceNames)
            {
                StartService(serviceName);
            }
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Services started");
        }

        /// <summary>
        /// Always searches the non-AOS backup path. Each folder found under ConfigBackup becomes a
        /// key, and every value is set to isObs. A search error is logged as a warning and returns
        /// the entries added so far.
        /// </summary>
        public Dictionary<string, bool> GetAvailableConfigBackupInstallations(BackupLocation sourceBackupLocation, bool isObs)
        {
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "-->");
            string cfgBackupSourcePath = Paths.Combine(this.backupPathProviderV7.GetBackupFolderPath(sourceBackupLocation, true, false), "ConfigBackup");

            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Searching in " + cfgBackupSourcePath);

            var locations = new Dictionary<string, bool>();

            try
            {
                FolderSearch.GetDirectories(cfgBackupSourcePath).ToList().ForEach(f => locations.Add(f, isObs));
            }
            catch (Exception ex)
            {
                logProvider.TraceWarning(this, MethodInfo.GetCurrentMethod(), ex);
            }

            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Backed up installation available: " + locations.Count);
            // Counts entries whose value is false: all of them when isObs is false, none when it
            // is true.
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Backed up installation available: " + locations.Where(i => !i.Value).Count());
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "<--");

            return locations;
        }

        /// <summary>
        /// If the schedule override file exists, it is moved aside to the same name plus ".bkp" and
        /// true is returned. A second call then returns false unless the file has been recreated.
        /// </summary>
        public bool OverrideConfigBackupSchedule()
        {
            string scheduleOverrideFilePath = Paths.Combine(profileFolderProvider.OverrideFolderParent, Resources.Strings.FileAndFolderNames.ConfigBackupScheduleOverride);
            if (FileOp.Exists(scheduleOverrideFilePath))
            {
                FileOp.SafeMove(scheduleOverrideFilePath, scheduleOverrideFilePath + ".bkp", false);
                return true;
            }
            return false;
        }

        // Data
        private readonly IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Never null after construction, because the constructor substitutes a BlankLogProvider.
        /// </summary>
        private readonly ILogProvider logProvider;
        private readonly IBackupPathProviderV7 backupPathProviderV7;
        private readonly IWindowsServiceProvider windowsServiceProvider;
        private readonly IDatabase database;
        private readonly IBackupLocationPoolManager backupLocationPoolManager;

        /// <summary>
        /// The services stopped and started by StopServices and StartServices, in this order.
        /// </summary>
        public static readonly string[] LannotoServiceNames = new string[]
        {
            "Vellarel.VMBackup.UI",
            "Vellarel.VMBackup.Engine",
            "Vellarel.VMBackup.SubAgent1",
            "Vellarel.VMBackup.SubAgent2",
            "Vellarel.VMBackup.Rest",
            "Vellarel.VMBackup.OffsiteBackupServer",
            "Vellarel.VMBackup.OffsiteBackupServer.UI",
        };
    }
}
