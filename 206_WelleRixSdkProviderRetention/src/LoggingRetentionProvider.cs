/*
 * Rotates a log file on a repeating timer and caps how many rotated copies are kept. Start builds
 * an auto-resetting timer whose Elapsed handler runs a retention pass with the values given to the
 * constructor, and Stop disables and disposes that timer. Each pass renames the live file to a
 * timestamped archive once it reaches the size limit. It then lists the archives ordered by the
 * timestamp parsed from their names and deletes the oldest until the count fits. Exceptions inside
 * a pass are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelleRix.Sdk.Contracts.Data.Logging.Retention;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Retention;

namespace WelleRix.Sdk.Provider.Retention
{
    internal class LoggingRetentionProvider : ILoggingRetentionProvider
    {
        private readonly ILogProvider _logProvider;
        private readonly string _filePath;
        /// <summary>
        /// Timer interval in milliseconds.
        /// </summary>
        private readonly int _frequency;
        /// <summary>
        /// Size threshold in bytes, compared with FileInfo.Length, so a file of exactly this size
        /// is rotated.
        /// </summary>
        private readonly int _fileSize;
        private readonly int _retentionCount;
        /// <summary>
        /// Base name without its extension; it prefixes archive names and the search pattern, and
        /// is stripped from a name before its timestamp is parsed.
        /// </summary>
        private readonly string _retentionFileName;
        /// <summary>
        /// Assigned only in SetTimer, so Start must run before Stop, which otherwise dereferences
        /// null.
        /// </summary>
        public System.Timers.Timer RetentionTimer;

        internal LoggingRetentionProvider(ILogProvider logProvider, string filePath, int frequency,
            int fileSize, int retentionCount)
        {
            _logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            _filePath = filePath;
            _frequency = frequency;
            _fileSize = fileSize;
            _retentionCount = retentionCount;
            _retentionFileName = Path.GetFileNameWithoutExtension(filePath);
        }

        public void Start()
        {
            SetTimer(_frequency, _filePath, _fileSize, _retentionCount);
        }

        public void Stop()
        {
            RetentionTimer.Enabled = false;
            RetentionTimer.Stop();
            RetentionTimer.Dispose();
            _logProvider.Info("Retention timer stopped.", nameof(Stop));
        }

        private void SetTimer(int frequency, string filePath, int fileSize, int retentionCount)
        {
            _logProvider.Info("Retention timer started.", nameof(SetTimer));
            // Create a timer with the configured interval.
            RetentionTimer = new System.Timers.Timer(frequency);

            // Hook up the Elapsed event for the timer. 
            RetentionTimer.Elapsed += (s,e) => OnTimedEvent(filePath, fileSize, retentionCount);
                
            // AutoReset keeps the timer firing every interval rather than once, and Elapsed runs
            // on a thread-pool thread.
            RetentionTimer.AutoReset = true;
            RetentionTimer.Enabled = true;
        }

        private void OnTimedEvent(string filePath, int fileSize, int retentionCount)
        {
            OnTimerTriggered(filePath, fileSize, retentionCount);
        }

        private void OnTimerTriggered(string filePath, int fileSize, int retentionCount)
        {
            _logProvider.Info("On Timer Triggered event started. Retention procedure started. ",
                nameof(OnTimerTriggered));
            try
            {
                if (File.Exists(filePath))
                {
                    var fileDirectory = Path.GetDirectoryName(filePath);

                    //Read The Root file to know the size.
                    var fileRow = new FileInfo(filePath);
                    if (fileRow.Length >= fileSize)  //The root file does need retention.
                    {

                        var datetimeCurrent = DateTime.Now;
                        // Hyphens stand in for colons so the timestamp is valid in a file name;
                        // resolution is one second, so two rotations within the same second
                        // produce the same name.
                        var strDatetimeCurrent = datetimeCurrent.ToString("yyyy-MM-dd HH-mm-ss");
                        var baseName = Path.GetFileNameWithoutExtension(filePath);

                        var archiveFilePath = Path.Combine(fileRow.DirectoryName, baseName + @"_" + strDatetimeCurrent + ".log");

                        if (!File.Exists(archiveFilePath))
                        {
                            // FileInfo.DirectoryName is absolute, so archiveFilePath is rooted and
                            // Path.Combine returns it unchanged; app.log is renamed in place to
                            // app_<timestamp>.log.
                            File.Move(fileRow.FullName, Path.Combine(fileRow.FullName, archiveFilePath));
                        }
                        else
                        {
                            _logProvider.Info("A file with the same name already exists. ", nameof(OnTimerTriggered));
                            // Returning here also skips the cleanup below for this tick, and a
                            // later tick retries with a newer timestamp.
                            return;
                        }

                        //Check if it exceeds the retention Count.
                        var retainedFiles = RetrieveRetainedFiles(filePath);
                        // The list is re-read after each delete, and index 0 is the oldest because
                        // the list is sorted ascending. With retentionCount 3 and five archives,
                        // the loop deletes the two oldest.
                        while (retainedFiles.Count > retentionCount)
                        {
                            retainedFiles[0].Delete();
                            _logProvider.Info("File deleted. ", nameof(OnTimerTriggered));
                            retainedFiles = RetrieveRetainedFiles(filePath);
                        }
                    }
                    else
                    {
                        _logProvider.Info("The root file does not need retention. ",
                            nameof(OnTimerTriggered));
                    }
                }
                else
                {
                    _logProvider.Info("File path does not exist. ", nameof(OnTimerTriggered));
                }
                   
            }
            catch (Exception ex)
            {
                _logProvider.Error(ex,"The Retention Procedure Failed.", nameof(OnTimerTriggered));
            }
        }

        private List<FileInfo> RetrieveRetainedFiles(string filePath)
        {
            _logProvider.Info("Started the retrieving of retained files procedure." , nameof(RetrieveRetainedFiles));
            var fileDirectory = new FileInfo(filePath).DirectoryName;
            // Matches files whose names start with the base name and an underscore, whatever their
            // extension; the live app.log lacks the underscore, so it is never listed.
            var wildCardValue = _retentionFileName + "_*";

            //Get the List of Retained files
            var retainedFilesList = Directory.GetFiles(fileDirectory, wildCardValue);
            var retainedfilesMap = new List<RetentionFileMap>();

            foreach (var file in retainedFilesList)
            {
                try
                {
                    var fileRow = new FileInfo(file);
                    // A name whose remainder is not exactly the timestamp pattern throws here and
                    // is logged and skipped, so such files are never counted or deleted.
                    var date = DateTime.ParseExact(
                        Path.GetFileNameWithoutExtension(fileRow.FullName).Replace(_retentionFileName + @"_", ""),
                        "yyyy-MM-dd HH-mm-ss", null);

                    retainedfilesMap.Add(new RetentionFileMap(date, fileRow));

                }
                catch (Exception ex)
                {
                    _logProvider.Error(ex, "The Retrieving of retained files procedure Failed." , nameof(RetrieveRetainedFiles));
                }

            }

            //Order by date.
            retainedfilesMap = retainedfilesMap.OrderBy(x => x.FileDate).ToList();
            return retainedfilesMap.Select(x => x.FileFi).ToList();
        }
    }
}
