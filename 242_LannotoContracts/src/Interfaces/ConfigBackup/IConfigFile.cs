/*
 * Describes one configuration file in a backup: its short and full name, whether it is protected,
 * and its ConfigBackupFileSecurityTypes value.
 */
using Lannoto.Contracts.Data.ConfigBackup;

namespace Lannoto.Contracts.Interfaces.ConfigBackup
{
    public interface IConfigFile
    {
        string FileName { get; }
        string FullFileName { get; }
        bool Protected { get; }
        ConfigBackupFileSecurityTypes SecurityType { get; }
    }
}
