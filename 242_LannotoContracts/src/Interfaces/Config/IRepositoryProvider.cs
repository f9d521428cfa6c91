/*
 * Gets a repository by type, optionally built by a context-and-database factory, or stores one.
 */
using Lannoto.Contracts.Interfaces.Database;
using System;

namespace Lannoto.Contracts.Interfaces.Config
{
	public interface IRepositoryProvider
	{
		T GetRepository<T>(Func<IDatabaseContext, IDatabase, object> factory = null) where T : class;

		void SetRepository<T>(T repository);
	}
}
