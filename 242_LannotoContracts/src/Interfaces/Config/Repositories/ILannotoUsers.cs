/*
 * Repository contract for Lannoto users: get by id, all, by host id or localhost, or by credential
 * id, with create, update and delete singly or in bulk.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface ILannotoUsers
	{
		LannotoUser Get(string id);

		/// <summary>
		/// Ordering is on by default: descending by name here, and latest accessed first for the
		/// host lookup.
		/// </summary>
		IEnumerable<LannotoUser> Get(bool descendingByName = true);

		IEnumerable<LannotoUser> GetByHostIdOrLocalhost(string hostIdOrLocalhost, bool latestAccessedFirst = true);

		IEnumerable<LannotoUser> GetByCredentialId(string credentialId);

		string Create(LannotoUser lannotoUser);

		IEnumerable<string> Create(IEnumerable<LannotoUser> lannotoUsers);

		void Update(LannotoUser lannotoUser);

		void Update(IEnumerable<LannotoUser> lannotoUsers);

		void Delete(string id);

		void Delete(IEnumerable<string> ids);
	}
}
