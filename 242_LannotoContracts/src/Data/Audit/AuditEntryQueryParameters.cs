/*
 * Holds optional user, result and session-type filters that IAuditEntryProvider.BeginQuery accepts
 * alongside its time bounds.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Audit
{
	[DataContract]
	public class AuditEntryQueryParameters
	{
		[DataMember]
		public IEnumerable<string> Users { get; set; }

		[DataMember]
		public IEnumerable<AuditResult> AuditResults { get; set; }

		[DataMember]
		public IEnumerable<AuditSessionType> AuditSessionTypes { get; set; }
	}
}
