/*
 * Imports a virtual system definition using its state, snapshot and configuration paths and a disk
 * map. It returns success and gives back the realized name and guid.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.HyperV
{
    public interface IHyperVRestoreImport
    {
        bool ImportVirtualSystemDefinition(string vmSystemDefinitionFile, string vmStateFile, string snapshotsDirectory, string configurationDirectory, string vmName, Dictionary<string, string> virtualDisks, bool disableNic, bool skipValidatePlannedSystem, out string realizedName, out string realizedGuid);
    }
}
