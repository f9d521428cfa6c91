/*
 * Flags enum of backup location security options; values combine bitwise.
 */
using System;
namespace Lannoto.Store.Kernel.IOC
{
    [Flags]
    public enum BackupLocationSecurityOptions
    {
        None = 0,
        EncryptionKey = 0x0001
    }
}
