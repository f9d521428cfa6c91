/*
 * Root data contract for job operation parameters, holding one optional timestamp. The KnownType
 * list names the types a serializer accepts where a member is declared as this base type, so a new
 * parameters type must be listed here to round-trip.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    [KnownType(typeof(BackupParameters))]
    [KnownType(typeof(RestoreParameters))]
    [KnownType(typeof(OffsiteCopyParameters))]
    [KnownType(typeof(OffsiteRestoreParameters))]
    [KnownType(typeof(RetentionParameters))]
    [KnownType(typeof(VerificationParameters))]
    [KnownType(typeof(InstantBootParameters))]
    [KnownType(typeof(RetentionV7Parameters))]
    [KnownType(typeof(DataVerificationParameters))]
    [KnownType(typeof(RdfOptimizationParameters))]
    [KnownType(typeof(DiskRestoreParameters))]
    [KnownType(typeof(RetentionCleanupParameters))]
    [KnownType(typeof(ConfigBackupParameters))]
    [KnownType(typeof(OffsiteReplicationImportParameters))]
    [KnownType(typeof(AOSConfigBackupParameters))]
    public class BaseOperationParameters
    {
        /// <summary>
        /// A public field rather than a property, which DataMember serializes the same way; null
        /// means no timestamp was given.
        /// </summary>
        [DataMember]
        public DateTime? MaxDurationTimestamp;
    }
}
