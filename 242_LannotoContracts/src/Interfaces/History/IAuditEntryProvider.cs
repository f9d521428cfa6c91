using Lannoto.Contracts.Data.Audit;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.History
{
	/// <summary>
	/// Records AuditEntry items and reads them back by id or through queries. BeginQuery returns a
	/// string that GetNew, GetNext and EndQuery take as queryGuid. Each read takes a maxItems limit
	/// and sets moreAvailable.
	/// </summary>
	public interface IAuditEntryProvider
	{
		int QueuedAuditEntriesCount { get; }

		void Begin();

		void End();

		void SafeInsert(AuditEntry auditEntry);

		string Insert(AuditEntry auditEntry);

		AuditEntry Get(string auditId);

		string BeginQuery(DateTime? from = null, DateTime? to = null, AuditEntryQueryParameters auditEntryQueryParameters = null);

		List<AuditEntry> GetNew(string queryGuid, out bool moreAvailable, int maxItems = int.MaxValue);

		List<AuditEntry> GetNext(string queryGuid, out bool moreAvailable, int maxItems = int.MaxValue);

		void EndQuery(string queryGuid);
	}
}
