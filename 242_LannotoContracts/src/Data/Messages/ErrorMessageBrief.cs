/*
 * Serializable short form of an error: message id, time, code, parameters and severity, without
 * ErrorMessage's VM, host and item details.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Messages
{
	[DataContract]
	public class ErrorMessageBrief
	{
		[DataMember]
		public string ErrorMessageId { get; set; }

		[DataMember]
		public DateTime ErrorTime { get; set; }

		[DataMember]
		public string ErrorCode { get; set; }

		[DataMember]
		public List<string> ErrorParameters { get; set; }

		[DataMember]
		public ErrorMessageSeverity Severity { get; set; }
	}
}
