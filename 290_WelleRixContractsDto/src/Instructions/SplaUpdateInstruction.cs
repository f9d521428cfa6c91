/*
 * Serializable instruction DTO tagged SplaUpdate that carries two lists, subscription service
 * briefs and entity service briefs; the constructor only sets the tag, so both lists start null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Billing;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class SplaUpdateInstruction : BaseInstruction
	{
		public SplaUpdateInstruction()
		{
			InstructionType = InstructionType.SplaUpdate;
		}

		[DataMember]
		public List<SubscriptionServiceBrief> SubscriptionServices { get; set; }

		[DataMember]
		public List<EntityServiceBrief> EntityServices { get; set; }
	}
}
