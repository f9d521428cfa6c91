/*
 * Repository for AllowedUser records. Records can be read by id, all at once, by interface setting
 * id or by credentials id. Create and Update return an int for one record and a bool for a batch.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IAllowedUsers
	{
		AllowedUser Get(string id);

		IEnumerable<AllowedUser> Get();

		IEnumerable<AllowedUser> GetByInterfaceSetting(string id);

		IEnumerable<AllowedUser> GetByCredentials(string id);

		int Create(AllowedUser allowedUser);

		bool Create(IEnumerable<AllowedUser> allowedUsers);

		int Update(AllowedUser allowedUser);

		bool Update(IEnumerable<AllowedUser> allowedUsers);

		void Delete(AllowedUser allowedUser);

		bool Delete(IEnumerable<AllowedUser> allowedUsers);
	}
}
