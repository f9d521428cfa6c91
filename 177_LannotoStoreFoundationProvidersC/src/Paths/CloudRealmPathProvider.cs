/*
 * Extends the realm layout with a block folder, B under the realm folder, and names each block
 * file "<hex plaintext checksum>_<ppfId>.bin".
 */
using System.Diagnostics.CodeAnalysis;
using Lannoto.Common.Core.Collections;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    public class CloudRealmPathProvider : BaseRealmPathProvider
    {
        public readonly string BlockFolder;

        public CloudRealmPathProvider([NotNull] RealmSessionOperationDescriptor sessionDescriptor, [NotNull] IFilenameProvider filenameProvider)
            : base(sessionDescriptor, filenameProvider)
        {
            // The realm folder ends in '/', so this gives root/<realm>/B, a sibling of M.
            BlockFolder = PathHelpers.Combine(RealmPath, "B");
        }

        public string GetBlockPath(PPFBlockLocation blockLocation)
        {
            var filename = string.Format("{0}_{1}.bin", ByteArray.ToHexString(blockLocation.PlaintextChecksum), blockLocation.PPFId);
            return PathHelpers.Combine(BlockFolder, filename);
        }
    }
}
