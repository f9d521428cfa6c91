/*
 * Converts realm selectors between the cloud storage contract and the dedup contract in both
 * directions, and turns a cloud reset exception into a reset exception that carries a corruption
 * detail. Each selector conversion first maps its compression and encryption enums in explicit
 * switches, so an unmapped value throws before any result object is built. The other selector
 * fields are copied as they stand.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Providers.Deduplication.Errors;
using System;
using CloudEnums = RenvaNor.Contracts.CloudStorage.Data.CloudEnums;

namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    /// Both overloads are named ToCloudRealmSelector, so only the type of the extended argument
    /// tells which direction a call converts.
    /// </summary>
    public static class Mappers
    {
        /// <exception cref="NotSupportedException">If compression or encryption alg is not supported.</exception>
        public static RealmSelector ToCloudRealmSelector(this RenvaNor.Contracts.CloudStorage.Data.CloudRealmSelector rs)
        {
            CompressionAlgorithm compression;
            // Only None and LZ4 are mapped, by case label; any other value reaches default and
            // throws, with the value in the message.
            switch (rs.Compression)
            {
                case CloudEnums.CompressionAlgorithm.None:
                    compression = CompressionAlgorithm.None;
                    break;

                case CloudEnums.CompressionAlgorithm.LZ4:
                    compression = CompressionAlgorithm.LZ4;
                    break;

                default:
                    throw new NotSupportedException($"Compression {rs.Compression}");
            }

            EncryptionAlgorithm encrypt;
            // Cloud AES256GCM pairs with dedup Aes256gcm by explicit case, not by name or numeric
            // value.
            switch (rs.EncryptionAlgo)
            {
                case CloudEnums.EncryptionAlgorithm.None:
                    encrypt = Lannoto.Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm.None;
                    break;

                case CloudEnums.EncryptionAlgorithm.AES256GCM:
                    encrypt = Lannoto.Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm.Aes256gcm;
                    break;

                default:
                    throw new NotSupportedException($"EncryptionAlgo {rs.EncryptionAlgo}");
            }

            // No encoded selector string is set here, while the reverse overload copies
            // EncodedSelectorString into RealmSelectorString.
            return new RealmSelector
            {
                KeyCheckValue = rs.KeyCheckValue,
                Compression = compression,
                DedupServiceId = rs.DedupServiceId,
                EncodedPartition = rs.EncodedPartition,
                EncryptionAlgo = encrypt,
            };
        }

        /// <exception cref="NotSupportedException">If compression or encryption alg is not supported.</exception>
        public static RenvaNor.Contracts.CloudStorage.Data.CloudRealmSelector ToCloudRealmSelector(this RealmSelector rs)
        {
            CloudEnums.CompressionAlgorithm compression;
            // This switch mirrors the first overload's, so a round trip works only for values
            // mapped in both directions.
            switch (rs.Compression)
            {
                case CompressionAlgorithm.None:
                    compression = CloudEnums.CompressionAlgorithm.None;
                    break;
                case CompressionAlgorithm.LZ4:
                    compression = CloudEnums.CompressionAlgorithm.LZ4;
                    break;
                default:
                    throw new NotSupportedException($"Compression {rs.Compression}");
            }

            CloudEnums.EncryptionAlgorithm encryption;
            switch (rs.EncryptionAlgo)
            {
                case Lannoto.Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm.None:
                    encryption = CloudEnums.EncryptionAlgorithm.None;
                    break;
                case Lannoto.Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm.Aes256gcm:
                    encryption = CloudEnums.EncryptionAlgorithm.AES256GCM;
                    break;
                default:
                    throw new NotSupportedException($"EncryptionAlgo {rs.EncryptionAlgo}");
            }

            return new RenvaNor.Contracts.CloudStorage.Data.CloudRealmSelector()
            {
                KeyCheckValue = rs.KeyCheckValue,
                Compression = compression,
                DedupServiceId = rs.DedupServiceId,
                EncodedPartition = rs.EncodedPartition,
                EncryptionAlgo = encryption,
                RealmSelectorString = rs.EncodedSelectorString
            };
        }

        public static ResetException ToResetException(this RenvaNor.Contracts.CloudStorage.Errors.CloudResetException cre, RealmSelector selector)
        {
            ResetBackupReason resetReason;

            // DSFailure and DSReset both become DSReset, so the two cannot be told apart
            // afterwards; every other reason becomes Unknown instead of throwing.
            switch (cre.Reason)
            {
                case CloudEnums.ResetReason.DSFailure:
                case CloudEnums.ResetReason.DSReset:
                    resetReason = ResetBackupReason.DSReset;
                    break;
                default:
                    resetReason = ResetBackupReason.Unknown;
                    break;
            }

            // The selector in the detail comes from the caller, not from the cloud exception, so
            // it names whatever realm the caller passes.
            return new ResetException(null, new ResetCorruptionDetail
            {
                Reason = resetReason,
                RealmSelector = selector
            }, null);
        }
    }
}
