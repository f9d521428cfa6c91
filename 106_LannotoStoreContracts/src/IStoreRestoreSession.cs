using System.Collections.Generic;
using System.IO;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Factories;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// This interface is the basis for all restore and verify logic.
    /// </summary>
    public interface IStoreRestoreSession
    {
        /// <summary>
        /// Must be called before reading any block payload.
        /// </summary>
        void StartRestoreSession();

        /// <summary>
        /// Used to read the payload of a block.
        /// </summary>
        void PopulateBlockPayload(BlockInfo block);

        /// <summary>
        /// Used to load a bunch of blocks, potentially speeding things up.
        /// </summary>
        ILease<IBlockLoader> GetBlockLoader(int capacityInBlocks);

        /// <summary>
        /// Normal end with a status; AbortRestoreSession is used instead when the session cannot
        /// finish.
        /// </summary>
        void EndRestoreSession(GroundLayerOperationStatus result);
        void AbortRestoreSession();

        IMappingDatabase GetBackupVersionMappingFile();

        /// <summary>
        /// suppressDecompression returns the stored bytes as they are.
        /// </summary>
        void TransferVmConfigFile(Stream destinationStream, string cfgId, EncryptionKey encryptionKey = null, bool suppressDecompression = false);

        IEnumerable<string> GetAllCfgIdsForEntityVersion();

        RealmDetails GetRealmDetails();

        /// <summary>
        /// Records a block that failed to read so it can be reported or skipped.
        /// </summary>
        void AddBadBlock(BlockInfo block);
    }
}
