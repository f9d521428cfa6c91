/*
 * Repository contract for stored credentials: list, get, existence check, create, update, delete,
 * and username, password and hash-setting changes.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface ICredentials
	{
		List<Credential> GetAll();
		/// <summary>
		/// Get a single credential for use in the app.
		/// </summary>
		Credential Get(string credentialId);
		bool Exists(string credentialId);
		string Create(Credential credential, string salt = "");
		void Update(Credential credential, string salt = "");
		/// <summary>
		/// Updates the hash type and iteration count for one credential id without a full
		/// Credential object.
		/// </summary>
		void UpdateHashType(string id, HashType hashType, int hashIterations);
		void Delete(string credentialId);
		void Delete(IEnumerable<string> credentialIds);
		void ChangePassword(Credential credential, string salt = "");
		void ChangeUsername(Credential credential, string grantedToEntityId = null);
	}
}
