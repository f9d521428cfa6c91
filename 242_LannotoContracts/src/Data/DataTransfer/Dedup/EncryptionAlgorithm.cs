/*
 * Encryption choice held in an unsigned 16-bit value; None is 0, followed by Aes256 and Aes256gcm.
 */
using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup
{
    public enum EncryptionAlgorithm : UInt16
    {
        None,
        Aes256,
        Aes256gcm
    }
}
