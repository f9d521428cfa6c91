/*
 * Works out a fixed folder layout under a caller-supplied working folder and prepares it on disk.
 * The constructor creates the working folder and its logging subfolder, then computes the override
 * folder and the configuration override file path inside it.
 */
using Metrics.Hub.Sdk.Contracts.Interfaces.FileFolderManager;
using System;
using System.IO;

namespace Metrics.Hub.Sdk.Services.FileFolderManager
{
    public class FileFolderManagerService : IFileFolderManagerService
    {
        public FileFolderManagerService(string workingFolder)
        {
            // Whitespace-only paths are rejected too, and are reported as ArgumentNullException.
            if (string.IsNullOrWhiteSpace(workingFolder))
            {
                throw new ArgumentNullException(nameof(workingFolder));
            }

            PrepareWorkingFolder(workingFolder);
            LoggingDirectory = Path.Combine(workingFolder, Resources.FilesAndFolders.LoggingDirectory);

            PrepareLoggingDirectory(LoggingDirectory);

            // This path is only computed: unlike the logging directory, nothing here creates this
            // folder or the override file, so callers must not assume they exist.
            OverrideDirectory = Path.Combine(workingFolder, Resources.FilesAndFolders.OverrideDirectory);
            ConfigurationOverrideFilePath = Path.Combine(OverrideDirectory, Resources.FilesAndFolders.ConfigurationOverrideFileName);
        }

        public string LoggingDirectory { get; }
        /// <summary>
        /// This is a bare file name, not joined to LoggingDirectory, so callers combine the two.
        /// </summary>
        public string LogFileName => Resources.FilesAndFolders.LogFileName;

        public string OverrideDirectory { get; }
        public string ConfigurationOverrideFilePath { get; }

        private void PrepareWorkingFolder(string workingFolder)
        {
            if (!Directory.Exists(workingFolder))
            {
                Directory.CreateDirectory(workingFolder);
            }
        }

        private void PrepareLoggingDirectory(string loggingDirectory)
        {
            if (!Directory.Exists(loggingDirectory))
            {
                Directory.CreateDirectory(loggingDirectory);
            }
        }
    }
}
