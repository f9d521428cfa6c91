/*
 * Extension method that maps JobOperationTypes to EndpointOperationType. Backup and Restore go to
 * their namesakes, and every other operation type becomes Unknown.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Contracts.Mappers
{
	public static class JobOperationTypeMapper
	{
		public static EndpointOperationType ToEndpointOperationType(this JobOperationTypes jobOperationType)
		{
			switch (jobOperationType)
			{
				case JobOperationTypes.Backup:
					return EndpointOperationType.Backup;
				case JobOperationTypes.Restore:
					return EndpointOperationType.Restore;
				default:
					return EndpointOperationType.Unknown;
			}
		}
	}
}
