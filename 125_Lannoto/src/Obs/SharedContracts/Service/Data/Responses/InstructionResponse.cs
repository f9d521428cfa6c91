/*
 * Response to a job instruction, carrying its type and a JSON string payload alongside the base
 * error fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class InstructionResponse : BaseResponse
	{
		[DataMember]
		public InstructionType InstructionResponseType { get; set; }

		[DataMember]
		public string InstructionResponseJsonPayload { get; set; }

		/// <summary>
		/// The base adds its keys first with Add. These two keys use the indexer, so they overwrite
		/// any same-named keys.
		/// </summary>
		public override void RenderTo(IDictionary<string, object> props)
		{
			base.RenderTo(props);
			props["InstructionResponseType"] = InstructionResponseType;
			props["InstructionResponseJsonPayload"] = InstructionResponseJsonPayload;
		}
	}
}
