/*
 * Empty base class that has no members of its own; FoldersTableMapping derives from it.
 */
namespace Lannoto.Providers.BackupData.DatabaseTableMappings
{
    public class BaseTableMapping
    {
    }
}
