/*
 * Disposable context that hands out IDbCommand objects and saves pending changes.
 */
using System;
using System.Data;

namespace Lannoto.Contracts.Interfaces.Config
{
	public interface IConfigContext
		: IDisposable
	{
		IDbCommand CreateCommand();

		void SaveChanges();
	}
}
