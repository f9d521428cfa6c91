/*
 * Builds config backup file transmitters from a profile folder provider and a logger.
 */
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Config.Backup.Transmitter;
using Lannoto.Services.Agent.Startup;

namespace Lannoto.Services.Agent.Factory.ConfigBackup
{
    /// <summary>
    /// Helper factory to generate <see cref="IConfigBackupFileTransmitter"/> objects.
    /// </summary>
    public static class ConfigBackupFileTransmitterFactory
    {
        /// <summary>
        /// Both arguments go straight to the constructor unchecked, and each call returns a new
        /// transmitter.
        /// </summary>
        public static IConfigBackupFileTransmitter GetTransmitter(
            IProfileFolderProvider pfProvider,
            ILogProvider logger)
        {
            return new ConfigBackupFileTransmitter(
                libraryDefinedPath: pfProvider,
                logger: logger);
        }
    }
}
