/*
 * Describes one audited call: who made it, from which address and machine, the method and its
 * parameters as text, the session type and the result.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Audit
{
	[DataContract]
	public class AuditEntry
	{
		/// <summary>
		/// New entries are stamped with the current UTC time. DataContractSerializer does not run
		/// this constructor, so any member missing from deserialized data keeps its default.
		/// </summary>
		public AuditEntry()
		{
			AuditTime = DateTime.UtcNow;
			SessionType = AuditSessionType.Unknown;
			Result = AuditResult.Unknown;
		}

		[DataMember]
		public string AuditId { get; set; }

		[DataMember]
		public DateTime AuditTime { get; set; }

		[DataMember]
		public string User { get; set; }

		[DataMember]
		public AuditSessionType SessionType { get; set; }

		[DataMember]
		public string MethodName { get; set; }

		[DataMember]
		public string Parameters { get; set; }

		[DataMember]
		public AuditResult Result { get; set; }

		[DataMember]
		public string IpAddress { get; set; }

		[DataMember]
		public string MachineName { get; set; }
	}
}
