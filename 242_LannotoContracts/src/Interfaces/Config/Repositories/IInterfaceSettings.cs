/*
 * Repository for InterfaceSetting records. Records can be read by id or all at once. Single and
 * batch create, update and delete are offered, and single writes return an int while batch writes
 * return a bool.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IInterfaceSettings
	{
		InterfaceSetting Get(string id);

		IEnumerable<InterfaceSetting> Get();

		int Create(InterfaceSetting interfaceSetting);

		bool Create(IEnumerable<InterfaceSetting> interfaceSettings);

		int Update(InterfaceSetting interfaceSetting);

		bool Update(IEnumerable<InterfaceSetting> interfaceSettings);

		void Delete(InterfaceSetting interfaceSetting);

		bool Delete(IEnumerable<InterfaceSetting> interfaceSettings);
	}
}
