/*
 * Serializable base; KnownType lets a BackupRetrospective be sent in its place.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective
{
	[DataContract]
	[KnownType(typeof(BackupRetrospective))]
	public class BaseOperationRetrospective
	{
	}
}
