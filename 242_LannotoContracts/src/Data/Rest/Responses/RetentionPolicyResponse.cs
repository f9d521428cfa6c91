/*
 * REST response that extends BaseResponse with RetentionPolicy entries, exposed as the
 * RetentionPolicies list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Dto;

namespace Lannoto.Contracts.Data.Rest.Responses
{
	[DataContract]
	public class RetentionPolicyResponse : BaseResponse
	{
		[DataMember]
		public List<RetentionPolicy> RetentionPolicies { get; set; }
	}
}
