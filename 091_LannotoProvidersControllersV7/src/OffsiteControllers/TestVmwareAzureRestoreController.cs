/*
 * Restores a VMware virtual machine from data listed in a mapping database. PlatformSpecificCalls
 * builds the VMware restore provider from the job's stored config bytes and restore parameters,
 * and RestoreFiles then uses that provider, so PlatformSpecificCalls must run first. RestoreFiles
 * prepares the target and writes each source file into its disk's restore stream. It releases the
 * restore in a finally block. While disks are written, a ten-minute timer calls the provider's
 * server-time query, and failures of that call are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.JobOperations;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV7.OffsiteControllers
{
    public class TestVmwareAzureRestoreController : TestBaseAzureRestoreController
    {
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Null until PlatformSpecificCalls assigns it; RestoreFiles and the keep-alive handler
        /// both dereference it.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;

        public TestVmwareAzureRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote
            , string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
        }

        protected override void PlatformSpecificCalls()
        {
            using (var configMemoryStream = new MemoryStream())
            using (var decConfigStream = new MemoryStream())
            {
                // The stored config bytes are copied into a second stream unchanged; GetBuffer is
                // read only up to Length because the underlying array can be longer than the data
                // written.
                configMemoryStream.Write(RestoreData.ConfigFile, 0, RestoreData.ConfigFile.Length);
                configMemoryStream.Position = 0;
                decConfigStream.Write(configMemoryStream.GetBuffer(), 0, (int)configMemoryStream.Length);
                Log(MethodBase.GetCurrentMethod().Name, "Config stream decompressed");
                // Rewinds so the provider reads the config from its first byte; left at the end,
                // it would read nothing.
                decConfigStream.Position = 0;
                Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");

                // The last argument names the disks to restore: entries flagged Excluded and the
                // config entry itself are left out.
                vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger
                    , OffsiteRestoreParameters.RestoreToHost
                    , OffsiteRestoreParameters.NewRestoreVmName
                    , decConfigStream
                    , OffsiteRestoreParameters.DisableNicCard
                    , OffsiteRestoreParameters.DataStoreName
                    , RestoreData.BackupHistory.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList()
                    );
                Log(MethodBase.GetCurrentMethod().Name, "Got provider");
            }
        }

        protected override void RestoreFiles()
        {
            var loggerLabel = MethodBase.GetCurrentMethod().Name;
            Log(loggerLabel, "Entered RestoreFiles...");
            CheckControllerAbort();

            // Read by the outer finally to tell ReleaseRestore the outcome; it becomes true only
            // after every source file has been written.
            bool successfulRestore = false;

            try
            {
                Log(loggerLabel, "Preparing restore...");
                bool showNicNotice;
                vmwareRestoreProvider.PrepareRestore(out showNicNotice);
                // A NIC notice does not stop the restore; it only queues a warning-severity
                // message for the UI.
                if (showNicNotice)
                {
                    var nicWarningErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now
                        , new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING")
                        , Job.ID
                        , ErrorMessageOperationType.UIMessageRestoreNic
                        , ErrorMessageSeverity.Warning);

                    AddErrorMessage(nicWarningErrorMessage);
                }

                Log(loggerLabel, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Total = 0;
                // Counts every history entry except the config, Excluded ones included, while
                // Total stays 0 until source sizes are known.
                ProgressObject.FileTotal = RestoreData.BackupHistory.Files.Count(file => file.Key != FileAndFolderNames.ConfigPath);
                SetProgressObject(ProgressObject, false);

                // 600000 ms is ten minutes; the timer starts disabled and Start enables it only
                // after the handler is attached.
                var kaTimer = new Timer(600000)
                {
                    Enabled = false
                };

                kaTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                kaTimer.Start();

                try
                {
                    OpenMappingDbManager();
                    var sourceFiles = MappingDbManager.InvokeAndWait(x => x.GetSourceFiles().ToArray());
                    // Total becomes the summed source sizes, e.g. sources of 10 GB and 30 GB give
                    // a Total of 40 GB.
                    ProgressObject.Total = sourceFiles.Sum(sourceFile => sourceFile.Size);
                    ProgressObject.ShowMarquee = false;
                    ProgressObject.AllowAbort = true;
                    ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                    SetProgressObject(ProgressObject, false);

                    foreach (var sourceFile in sourceFiles)
                    {
                        // First throws when no history entry has a SourceFilePath equal to this
                        // file name, ending the loop with successfulRestore still false.
                        var restoreFile = RestoreData.BackupHistory.Files.First(file => file.SourceFilePath == sourceFile.Filename);
                        // Nested usings dispose the buffered wrapper before the BlockSafeStream
                        // around the provider's stream, which is opened by the history entry's
                        // Key.
                        using (var outStream = new BlockSafeStream(vmwareRestoreProvider.GetRestoreStream(restoreFile.Key, Job.HostOperatingSystem), 512, restoreFile.OriginalDiskCapacity, false, true))
                        using (var bufferedOutStream = new WriteBufferedZeroStream(outStream, 4194304, Logger))
                            ProcessDiskStream(bufferedOutStream, sourceFile);
                    }

                    successfulRestore = true;
                }
                finally
                {
                    // Stops the keep-alive and the mapping database whether or not a disk failed.
                    kaTimer.Close();
                    kaTimer.Dispose();
                    StopMappingDbManager();
                }
            }
            finally
            {
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    vmwareRestoreProvider.ReleaseRestore(successfulRestore);
                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception ex)
                {
                    // A release failure is rethrown only when the data restore succeeded; after a
                    // failed restore it is just logged, so the original exception keeps
                    // propagating.
                    if (successfulRestore)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Failed to release restore", ex);
                        throw;
                    }
                    else
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Fires on a timer thread every ten minutes; exceptions are logged and swallowed here and
        /// never reach RestoreFiles.
        /// </summary>
        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            try
            {
                vmwareRestoreProvider.GetServerTime();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Keep alive failed", ex);
            }
        }
    }
}
