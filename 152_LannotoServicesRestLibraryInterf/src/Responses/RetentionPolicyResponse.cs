/*
 * Adds a list of retention policies to the base success and error fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class RetentionPolicyResponse : BaseResponse
	{
		[DataMember]
		public List<RetentionPolicy> RetentionPolicies { get; set; }

		/// <summary>
		/// Starts with an empty list so callers can iterate without a null check.
		/// </summary>
		public RetentionPolicyResponse()
		{
			RetentionPolicies = new List<RetentionPolicy>();
		}
	}
}
