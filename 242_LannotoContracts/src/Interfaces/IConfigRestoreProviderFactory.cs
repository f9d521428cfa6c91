/*
 * Exposes one config restore provider through a read-only property.
 */
using Lannoto.Contracts.Interfaces.ConfigBackup;

namespace Lannoto.Contracts.Interfaces
{
    public interface IConfigRestoreProviderFactory
    {
        IConfigRestoreProvider ConfigRestoreProvider { get; }

    }
}
