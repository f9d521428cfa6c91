/*
 * Abstract base for job parameters sent to a secondary target. The KnownType list lets the data
 * contract serializer restore the five listed subclasses from a member typed as this base.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters
{
	[DataContract]
	[KnownType(typeof(SecondaryTargetBackupParameters))]
	[KnownType(typeof(SecondaryTargetRestoreParameters))]
	[KnownType(typeof(SecondaryTargetRetentionParameters))]
	[KnownType(typeof(SecondaryTargetReplicationImportParameters))]
	[KnownType(typeof(SecondaryTargetFreeSpaceWizardParameters))]
	public abstract class BaseSecondaryTargetParameters { }
}
