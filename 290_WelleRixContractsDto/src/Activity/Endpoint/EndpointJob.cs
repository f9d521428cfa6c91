/*
 * Carries one endpoint job execution as a data contract: string ids and names for the job, its
 * endpoint and the endpoint's manager, plus the operation type, sub-operation type and result.
 * Every property is a DataMember, so each one is serialized.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Activity.Endpoint
{
	/// <summary>
	/// Description: Holds information about an endpoint job execution.
	/// </summary>
	[DataContract]
	public class EndpointJob
	{
		[DataMember]
		public string Id { get; set; }
		[DataMember]
		public string EndpointManagerId { get; set; }
		[DataMember]
		public string EndpointManagerName { get; set; }
		[DataMember]
		public string EndpointId { get; set; }
		[DataMember]
		public string EndpointName { get; set; }
		[DataMember]
		public EndpointOperationType OperationType { get; set; }
		[DataMember]
		public EndpointSubOperationType SubOperationType { get; set; }
		[DataMember]
		public EndpointJobResult Result { get; set; }
	}
}
