/*
 * Serializable tenant acquisition instruction carrying consent type, entity, domain and tenant
 * ids, grant link and application id, grant error and request id. Its tag is InfrastructureUpdate,
 * the same one TenantInitializationInstruction sets, so InstructionType alone cannot tell the two
 * classes apart.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class TenantAcquisitionInstruction : BaseInstruction
	{
		public TenantAcquisitionInstruction()
		{
			InstructionType = InstructionType.InfrastructureUpdate;
		}

		[DataMember]
		public ConsentType ConsentType { get; set; }

		[DataMember]
		public string EntityId { get; set; }

		[DataMember]
		public string DomainId { get; set; }

		[DataMember]
		public string TenantId { get; set; }

		[DataMember]
		public string AdaprGrantLink { get; set; }

		[DataMember]
		public string AdaprApplicationId { get; set; }

		[DataMember]
		public GrantErrorType GrantErrorType { get; set; }

		[DataMember]
		public string RequestId { get; set; }
	}
}
