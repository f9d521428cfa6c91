/*
 * Empty DataContract base for per-operation retrospectives, so that a Job can hold any of them in
 * its single OperationRetrospective member.
 */
namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective {
    using System.Runtime.Serialization;

    /// <summary>
    /// Each KnownType lets DataContractSerializer accept that subclass where this base type is
    /// declared. A subclass not listed here is rejected unless it is made known in another way.
    /// </summary>
    [DataContract]
    [KnownType(typeof(BackupRetrospective))]
    [KnownType(typeof(RestoreRetrospective))]
    [KnownType(typeof(OffsiteCopyRetrospective))]
    [KnownType(typeof(OffsiteRestoreRetrospective))]
    [KnownType(typeof(VerificationRetrospective))]
    [KnownType(typeof(RetentionCleanupRetrospective))]
    [KnownType(typeof(InstantBootRetrospective))]
    [KnownType(typeof(RetentionV7Retrospective))]
    [KnownType(typeof(DataVerificationRetrospective))]
    [KnownType(typeof(RdfOptimizationRetrospective))]
    [KnownType(typeof(ConfigBackupRetrospective))]
    [KnownType(typeof(AOSConfigBackupRetrospective))]
    [KnownType(typeof(DedupRebuildRetrospective))]
    public class BaseOperationRetrospective {
    }
}
