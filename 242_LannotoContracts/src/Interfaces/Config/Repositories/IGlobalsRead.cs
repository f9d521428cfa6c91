/*
 * Read-only access to named globals: all, one by name, or one as a bool or nullable date.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IGlobalsRead
	{
		List<Global> Get();

		Global Get(string name);

		bool GetState(string name);

		DateTime? GetDate(string name);
	}
}
