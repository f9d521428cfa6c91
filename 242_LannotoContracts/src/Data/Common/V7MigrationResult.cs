/*
 * Data-contract enum of migration states, from NotAvailable (0), the default, to MigrateSucceeded
 * (6), numbered implicitly in declaration order.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Common
{
	[DataContract]
	public enum V7MigrationResult
	{
		[EnumMember]
		NotAvailable,
		[EnumMember]
        Required,
		[EnumMember]
        NotRequired,
		[EnumMember]
        Warning,
		[EnumMember]
        Error,
		[EnumMember]
        MigratingInProgress,
        [EnumMember]
        MigrateSucceeded
    }
}
