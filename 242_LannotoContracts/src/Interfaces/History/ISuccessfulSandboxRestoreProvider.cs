/*
 * Declares create, read, update and delete for successful sandbox restore records, keyed by the
 * string id that Insert returns. Delete is logical unless logicalDelete is false, and Get leaves
 * out deleted records by default.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.History
{
	public interface ISuccessfulSandboxRestoreProvider
	{
		SuccessfulSandboxRestore Get(string successfulSandboxRestoreId);
		List<SuccessfulSandboxRestore> Get(bool includeDeleted = false);
		string Insert(SuccessfulSandboxRestore successfulSandboxRestore);
		void Update(SuccessfulSandboxRestore successfulSandboxRestore);
		void Delete(string successfulSandboxRestoreId, bool logicalDelete = true);
	}
}
