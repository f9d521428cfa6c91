/*
 * Three stateless extension methods translate the API JobStatus into other status enums. Each is a
 * plain switch, so any one can be called on its own.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using EnumJobStatus = Lannoto.EndPointBackup.Contracts.Data.Api.JobStatus;

namespace Lannoto.EndPointBackup.Contracts.Mappers
{
	public static class JobStatusMapper
	{
		/// <summary>
		/// Queued and InProgress both become InProgress. A status not listed falls out of the
		/// switch to Unknown.
		/// </summary>
		public static OperationResult ToOperationResult(this EnumJobStatus jobStatus)
		{
			switch (jobStatus)
			{
				case EnumJobStatus.Aborted:
					return OperationResult.Aborted;
				case EnumJobStatus.Failed:
					return OperationResult.Failure;
				case EnumJobStatus.Queued:
				case EnumJobStatus.InProgress:
					return OperationResult.InProgress;
				case EnumJobStatus.Success:
					return OperationResult.Success;
			}
			return OperationResult.Unknown;
		}
		/// <summary>
		/// Only Queued and InProgress stay open. Aborted, Failed, Success and any unlisted value
		/// all report Finished.
		/// </summary>
		public static OperationControllerStatus ToOperationControllerStatus(this EnumJobStatus jobStatus)
		{
			switch (jobStatus)
			{
				case EnumJobStatus.Queued:
					return OperationControllerStatus.Queued;
				case EnumJobStatus.InProgress:
					return OperationControllerStatus.InProgress;
				default:
					return OperationControllerStatus.Finished;
			}
		}
		/// <summary>
		/// Maps the five statuses one to one; anything else gives Unknown.
		/// </summary>
		public static EndpointJobResult ToEndpointJobResult(this EnumJobStatus jobStatus)
		{
			switch (jobStatus)
			{
				case EnumJobStatus.Aborted:
					return EndpointJobResult.Aborted;
				case EnumJobStatus.Failed:
					return EndpointJobResult.Failed;
				case EnumJobStatus.InProgress:
					return EndpointJobResult.InProgress;
				case EnumJobStatus.Queued:
					return EndpointJobResult.Queued;
				case EnumJobStatus.Success:
					return EndpointJobResult.Success;
				default:
					return EndpointJobResult.Unknown;
			}
		}
	}
}
