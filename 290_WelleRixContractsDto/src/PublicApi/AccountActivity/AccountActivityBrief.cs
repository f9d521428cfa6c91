/*
 * One account activity record: when a request came and from which IP, its URL, arguments, response
 * and status code, and its app, audit action and consumer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;
using System.Net;

namespace WelleRix.Contracts.Dto.PublicApi.AccountActivity
{
	[DataContract]
	public class AccountActivityBrief
	{
		/// <summary>
		/// A plain DateTime whose Kind the type itself doesn't enforce as UTC.
		/// </summary>
		[DataMember]
		public DateTime DateTimeUtc { get; set; }

		[DataMember]
		public string IpAddress { get; set; }

		[DataMember]
		public string EntityId { get; set; }

		/// <summary>
		/// Values are typed object, so a data-contract serializer needs their runtime types as
		/// known types to read them back.
		/// </summary>
		[DataMember]
		public Dictionary<string, object> Arguments { get; set; }

		[DataMember]
		public string JsonWebToken { get; set; }

		[DataMember]
		public CloudApp CloudApp { get; set; }

		[DataMember]
		public AuditActionType AuditActionType { get; set; }

		[DataMember]
		public AuditActionTopic AuditActionTopic { get; set; }

		[DataMember]
		public HttpStatusCode StatusCode { get; set; }

		/// <summary>
		/// Nullable, unlike the other enum members, which default to their zero value when unset.
		/// </summary>
		[DataMember]
		public ConsumerType? ConsumerType { get; set; }

		[DataMember]
		public string RequestUrl { get; set; }

		[DataMember]
		public string ResponsePayload { get; set; }

		[DataMember]
		public string AccountId { get; set; }
	}
}
