/*
 * Empty base for the per-job retrospective records. Its KnownType list names twelve subclasses so
 * that DataContractSerializer accepts any of them where this base type is declared. A new
 * retrospective type must be added to this list before it can travel through such a member.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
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
    [KnownType(typeof(BackupLocationOptimizationRetrospective))]
    [KnownType(typeof(ConfigBackupRetrospective))]
    [KnownType(typeof(AOSConfigBackupRetrospective))]
    public class BaseOperationRetrospective
    {
    }
}
