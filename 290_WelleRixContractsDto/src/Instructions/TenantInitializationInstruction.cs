/*
 * Serializable tenant initialization instruction carrying entity, domain and tenant ids, a
 * GrantErrorType and a request id. It shares the InfrastructureUpdate tag with
 * TenantAcquisitionInstruction but has no consent or grant-link fields.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class TenantInitializationInstruction : BaseInstruction
	{
		public TenantInitializationInstruction()
		{
			InstructionType = InstructionType.InfrastructureUpdate;
		}

		[DataMember]
		public string EntityId { get; set; }

		[DataMember]
		public string DomainId { get; set; }

		[DataMember]
		public string TenantId { get; set; }

		[DataMember]
		public GrantErrorType GrantErrorType { get; set; }

		[DataMember]
		public string RequestId { get; set; }
	}
}
