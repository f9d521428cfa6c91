namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    /// <summary>
    /// This provides paths used before the profile is loaded.
    /// </summary>
    public interface IBackupAgentStartupPathProvider
    {
        /// <summary>
        /// The profile folder which contains the Lannoto Backup Agent startup.json file.
        /// </summary>
        string ProfileFolderParent { get; }

        /// <summary>
        /// This is the parent folder of the log folders.
        /// </summary>
        string LogFolderParent { get; }

        /// <summary>
        /// This is the log file path used during agent startup.
        /// </summary>
        string BackupAgentStartupLogPath { get; }
    }
}
