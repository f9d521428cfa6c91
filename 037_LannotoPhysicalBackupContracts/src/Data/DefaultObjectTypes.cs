/*
 * Selects a default object for IAgentService.GetDefaultObject; numbering starts at 1.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public enum DefaultObjectTypes
    {
        BackupSettings = 1
    }
}
