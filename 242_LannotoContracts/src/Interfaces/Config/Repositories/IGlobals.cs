/*
 * Adds setters for named globals as a Global, bool or DateTime, and delete by name.
 */
using Lannoto.Contracts.Data.Config;
using System;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IGlobals : IGlobalsRead
	{
		void Set(Global value);

		void Set(string name, bool state);

		void Set(string name, DateTime date);

		void Delete(string name);
	}
}
