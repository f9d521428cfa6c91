/*
 * Bit flags that choose which events send mail; members combine, e.g. SuccessfulBackup |
 * FailedBackup = 3, and Unknown (0) selects none.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    [Flags]
    public enum EmailNotificationsType
    {
        Unknown = 0,
        SuccessfulBackup = 1,
        FailedBackup = 2,
        SuccessfulRestoreOperation = 4,
        FailedRestoreOperation = 8,
        SuccessfulOffsiteOperation = 16,
        FailedOffsiteOperation = 32
    }
}
