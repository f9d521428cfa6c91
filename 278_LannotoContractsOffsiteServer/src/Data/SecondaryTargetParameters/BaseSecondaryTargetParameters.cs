/*
 * Abstract data contract base for secondary-target job parameters; its KnownType list lets a
 * base-typed member deserialize as any of the four concrete parameter classes.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters
{
    [DataContract]
    [KnownType(typeof(SecondaryTargetBackupParameters))]
    [KnownType(typeof(SecondaryTargetRestoreParameters))]
    [KnownType(typeof(SecondaryTargetRetentionParameters))]
    [KnownType(typeof(SecondaryTargetReplicationImportParameters))]
    public abstract class BaseSecondaryTargetParameters
    {
    }
}
