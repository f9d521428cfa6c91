/*
 * Transforms each block between the reading and writing stages, in one of two directions. For
 * backup, it detects all-zero blocks, hashes the plaintext with MD5 and asks the store whether the
 * block already exists. New blocks are then compressed with QuickLz and optionally encrypted, and
 * their checksums, lengths, IV bytes and key check value are recorded on the block. For restore,
 * it checks the treated checksum, decrypts, decompresses and verifies the plaintext checksum,
 * replacing a corrupt block with zeros when the threshold allows. Every block, changed or not, is
 * passed on to the output queue. The counters are static, so instances running in parallel add
 * into the same totals.
 */
using Lannoto.Common.Compression.QuickLz;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Resources.Strings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    internal class TransferUnitProcessBlock : TransferUnit
    {
        /// <summary>
        /// Static and updated with Interlocked, so all instances share these counters and DumpStats
        /// on any instance reports the combined totals.
        /// </summary>
        private static long zeroBlocks;
        private static long totalBlocks;
        private static long treatedBlocks;
        private static long dedupedBlocks;

        // variables
        private readonly bool isRestore;
        /// <summary>
        /// Restore only: when set, checksum failures are neither logged nor recorded, and the block
        /// is zero-filled.
        /// </summary>
        private readonly bool isSkipCorrupted;
        /// <summary>
        /// Computed once from the key and stamped on each block encrypted on the backup path.
        /// </summary>
        private readonly long keyCheckValue;
        private readonly IStore storeProvider;
        private readonly EncryptionKey encryptionKey;
        /// <summary>
        /// Created once from the key; when it is null, payloads are neither encrypted nor
        /// decrypted.
        /// </summary>
        private readonly SymmetricAlgorithm symmetricAlgorithm;

        public TransferUnitProcessBlock(
            BlockingCollection<BlockInfoEx> inputQueue,
            BlockingCollection<BlockInfoEx> outputQueue,
            EncryptionKey encryptionKey,
            CancellationToken cancelToken,
            IStore storeProvider,
            ITraceSource logger,
            bool isRestore = false,
            bool isSkipCorrupted = false) : base(inputQueue, outputQueue, cancelToken, logger)
        {
            this.storeProvider = storeProvider;
            this.encryptionKey = encryptionKey;
            this.isRestore = isRestore;
            this.isSkipCorrupted = isSkipCorrupted;

            if (this.encryptionKey != null)
            {
                symmetricAlgorithm = this.encryptionKey.CreateAlgorithm();
            }

            if (encryptionKey != null)
            {
                keyCheckValue = encryptionKey.GenerateKeyCheckValue();
            }
        }

        /// <summary>
        /// Returns whether every byte of b is zero, scanning eight bytes at a time and then the
        /// leftover bytes. For 4099 bytes it checks 512 ulongs and then 3 tail bytes; an empty
        /// array returns true.
        /// </summary>
        private static unsafe bool IsZero(byte[] b)
        {
            fixed (byte* p = b)
            {
                ulong* n = (ulong*)p;
                // b.Length >> 3 is the number of whole ulongs, and b.Length & 7 is the number of
                // bytes left over.
                ulong* e = n + (b.Length >> 3);
                byte* bp = (byte*)e;
                byte* be = bp + (b.Length & 7);
                for (; n < e; n++)
                {
                    if (*n != 0)
                    {
                        return false;
                    }
                }

                for (; bp < be; bp++)
                {
                    if (*bp != 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public override void DoWork()
        {
            log.Info($"Starting DoWork()", this);
            // A single MD5 instance serves every hash in this loop, so it is only ever used from
            // this thread.
            using (var md5 = MD5.Create())
            {
                while (true)
                {
                    // No block within the timeout counts as a stalled pipeline; cancellation
                    // surfaces from TryTake.
                    if (!inputQueue.TryTake(out BlockInfoEx blockInfo, Constants.QueueTimeout, cancelToken))
                    {
                        throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));
                    }

                    Interlocked.Increment(ref totalBlocks);

                    if (isRestore)
                    {
                        // On restore, zero blocks are forwarded untouched.
                        if (blockInfo.IsZero)
                        {
                            Interlocked.Increment(ref zeroBlocks);
                        }
                        else
                        {
                            Interlocked.Increment(ref treatedBlocks);
                            // Hashing the payload as received covers the treated bytes (compressed
                            // and, with a key, encrypted), which is what TreatedChecksum recorded
                            // at backup time.
                            byte[] plaintextChecksum = null;
                            if (blockInfo.Payload != null)
                            {
                                plaintextChecksum = md5.ComputeHash(blockInfo.Payload);
                            }

                            // A missing payload, a missing stored checksum or any difference
                            // between the two counts as corruption.
                            if (plaintextChecksum == null ||
                                blockInfo.TreatedChecksum == null ||
                                !plaintextChecksum.SequenceEqual(blockInfo.TreatedChecksum))
                            {
                                if (!isSkipCorrupted)
                                {
                                    if (plaintextChecksum == null)
                                    {
                                        log.Info($"Invalid payload.", this);
                                    }
                                    else
                                    {
                                        log.Info($"Treated checksum mismatch: " + BitConverter.ToString(plaintextChecksum), this);
                                    }

                                    if (blockInfo.TreatedChecksum == null)
                                    {
                                        log.Info($"Treated checksum is not valid.", this);
                                    }
                                    else
                                    {
                                        log.Info($"Treated checksum should be: " + BitConverter.ToString(blockInfo.TreatedChecksum), this);
                                    }

                                    // Failed offsets go into a list shared through
                                    // DataTransferProvider; the restore aborts only once that list
                                    // holds more than CorruptBlockThreshold entries.
                                    DataTransferProvider.FailedBlocks.Add(blockInfo.OffsetInSource);

                                    if (DataTransferProvider.FailedBlocks.Count > Lannoto.WindowsAgent.Contracts.Constants.CorruptBlockThreshold)
                                        throw new WindowsAgentInvalidDataException(
                                            new ErrorInfo("ChecksumMismatch",
                                                typeof(WindowsAgentStrings),
                                                blockInfo.OffsetInSource.ToString()));
                                }

                                // A corrupt block continues as zeros of its plaintext length, so
                                // later stages still receive data of the right size.
                                blockInfo.Payload = new byte[blockInfo.PlaintextLength];
                            }
                            else
                            {
                                if (symmetricAlgorithm != null)
                                {
                                    // Rebuilds the backup IV: the algorithm's IV with its first
                                    // four bytes replaced by the block's EncryptionIV.
                                    var iv = symmetricAlgorithm.IV;
                                    Buffer.BlockCopy(blockInfo.EncryptionIV, 0, iv, 0, 4);
                                    using (var decryptor = symmetricAlgorithm.CreateDecryptor(symmetricAlgorithm.Key, iv))
                                    {
                                        blockInfo.Payload = decryptor.TransformFinalBlock(blockInfo.Payload, 0, blockInfo.Payload.Length);
                                    }
                                }

                                // Decryption comes before decompression, the reverse of the backup
                                // order.
                                blockInfo.Payload = QuickLz.Decompress(blockInfo.Payload);

                                plaintextChecksum = md5.ComputeHash(blockInfo.Payload);
                                // Unlike a treated checksum failure, a plaintext mismatch after
                                // decompression always throws, whatever isSkipCorrupted says.
                                if (!plaintextChecksum.SequenceEqual(blockInfo.SharedBlock.PlaintextChecksum))
                                {
                                    log.Info($"Plaintext checksum mismatch: " + BitConverter.ToString(blockInfo.SharedBlock.PlaintextChecksum) + "/" + BitConverter.ToString(plaintextChecksum), this);
                                    throw new WindowsAgentInvalidDataException(
                                        "ChecksumMismatch",
                                        typeof(WindowsAgentStrings),
                                        blockInfo.OffsetInSource.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only blocks of exactly MinRabinBlockSize are tested for zeros; such a
                        // block carries no checksum and shares BlockInfo.ZeroBlockPayload instead
                        // of keeping its own buffer.
                        if (blockInfo.Payload.Length == Constants.MinRabinBlockSize && IsZero(blockInfo.Payload))
                        {
                            blockInfo.SharedBlock.PlaintextChecksum = null;
                            blockInfo.Payload = BlockInfo.ZeroBlockPayload;
                            Interlocked.Increment(ref zeroBlocks);
                        }
                        else
                        {
                            blockInfo.SharedBlock.PlaintextChecksum = md5.ComputeHash(blockInfo.Payload);
                        }

                        // Lookup the hash in the index to first see if this block already exists
                        storeProvider.LookupBlock(blockInfo);

                        // If it doesn't exist
                        if (blockInfo.NeedsTreatment && blockInfo.Payload != null)
                        {
                            // The lookup did not find the block, so it is compressed and then, if
                            // a key is set, encrypted.
                            Interlocked.Increment(ref treatedBlocks);

                            // QuickLz level 1 compression is applied before any encryption.
                            blockInfo.Payload = QuickLz.Compress(blockInfo.Payload, 1);
                            blockInfo.CompressedChecksum = md5.ComputeHash(blockInfo.Payload);

                            // Encrypt the payload if requested
                            if (symmetricAlgorithm == null)
                            {
                                // Store the treated checksum and length for unencrypted data
                                blockInfo.TreatedLength = blockInfo.Payload.Length;
                                // Without encryption the stored bytes are the compressed bytes, so
                                // the treated checksum equals the compressed checksum.
                                blockInfo.TreatedChecksum = blockInfo.CompressedChecksum;
                            }
                            else
                            {
                                // Four IV bytes are derived by XOR from bytes of the plaintext
                                // MD5, so identical plaintext always gets the same IV and
                                // therefore the same ciphertext; only these four bytes are stored
                                // on the block.
                                var plaintextChecksum = blockInfo.SharedBlock.PlaintextChecksum;
                                blockInfo.EncryptionIV = new[] {
                                    (byte)(plaintextChecksum[14] ^ plaintextChecksum[0]),
                                    (byte)(plaintextChecksum[2] ^ plaintextChecksum[10]),
                                    (byte)(plaintextChecksum[7] ^ plaintextChecksum[5]),
                                    (byte)(plaintextChecksum[13] ^ plaintextChecksum[3]) };

                                var iv = symmetricAlgorithm.IV;
                                // Only the first four bytes of the algorithm's IV are replaced;
                                // restore does the same, so it reproduces the IV only if its
                                // algorithm instance has the same remaining IV bytes.
                                Buffer.BlockCopy(blockInfo.EncryptionIV, 0, iv, 0, 4);
                                using (var encryptor = symmetricAlgorithm.CreateEncryptor(symmetricAlgorithm.Key, iv))
                                {
                                    blockInfo.Payload = encryptor.TransformFinalBlock(blockInfo.Payload, 0, blockInfo.Payload.Length);
                                }

                                // Stamps the block with the check value of the key that encrypted
                                // it.
                                blockInfo.SharedBlock.KCV = keyCheckValue;
                                blockInfo.TreatedLength = blockInfo.Payload.Length;
                                // With encryption, the treated checksum covers the ciphertext,
                                // which is what restore hashes first.
                                blockInfo.TreatedChecksum = md5.ComputeHash(blockInfo.Payload, 0, blockInfo.Payload.Length);
                            }
                        }
                        else
                        {
                            // The lookup found the block, or it has no payload, so it is forwarded
                            // without treatment.
                            Interlocked.Increment(ref dedupedBlocks);
                        }
                    }

                    // Blocks from both backup and restore are forwarded; a queue that stays full
                    // for the whole timeout aborts the stage.
                    if (outputQueue.TryAdd(blockInfo, Constants.QueueTimeout, cancelToken))
                        continue;

                    throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));
                }
            }
        }

        public override void DumpStats()
        {
            log.Info($"Process Stats: Received blocks:     {totalBlocks}", this);
            log.Info($"Process Stats: Zero blocks:         {zeroBlocks}", this);
            log.Info($"Process Stats: Treated blocks:      {treatedBlocks}", this);
            log.Info($"Process Stats: Deduped blocks:      {dedupedBlocks}", this);
        }
    }
}
