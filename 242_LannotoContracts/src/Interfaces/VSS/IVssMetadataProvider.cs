/*
 * Declares reads of VSS metadata for a component: renamed and original paths of a file, and an
 * autorecover snapshot default Guid that also returns new metadata. Each call reports failure
 * through an out Exception.
 */
using System;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface IVssMetadataProvider
    {
        string GetVssMetadataRenamedPath(string vssMetadata, string componentGuid, string originalFileToCheck, out Exception error);

        string GetAutorecoverSnapshotDefaultGuid(string vssMetadata, string componentGuid, string newStoreRoot, out string newVssMetadata, out Exception error);

        string GetVssMetadataOriginalPath(string vssMetadata, string componentGuid, string originalFileToCheck, out Exception error);
    }
}
