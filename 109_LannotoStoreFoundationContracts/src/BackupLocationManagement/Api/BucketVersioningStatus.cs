/*
 * Bit flags for a bucket's versioning features. Each member owns one bit, so values combine, e.g.
 * VersioningEnabled | SoftDeleteEnabled = 1 + 8 = 9.
 */
using System;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    [Flags]
    public enum BucketVersioningStatus
    {
        None                         = 0,
        VersioningEnabled            = 1 << 0,
        MFADelete                    = 1 << 1,
        ImmutabilitySupportEnabled   = 1 << 2,
        SoftDeleteEnabled            = 1 << 3,
        TimeBasedRetentionPolicyEnabled = 1 << 4
    };
}
