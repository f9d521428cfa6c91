/*
 * Static entry point that builds a config backup file transmitter from the profile folder provider
 * and logger, exposing it only as IConfigBackupFileTransmitter.
 */
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Config.Backup.Transmitter;

namespace Lannoto.Services.Agent.Factory.ConfigBackup
{
    public static class ConfigBackupFileTransmitterFactory
    {
        public static IConfigBackupFileTransmitter GetTransmitter(IProfileFolderProvider pfProvider, ILogProvider logger)
        {
            return new ConfigBackupFileTransmitter(pfProvider, logger);
        }
    }
}
