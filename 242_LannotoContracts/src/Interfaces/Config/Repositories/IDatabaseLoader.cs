using System;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	/// <summary>
	/// Keeps the in-memory configuration cache in step with the stored copy.
	/// </summary>
	public interface IDatabaseLoader<T>
	{
		/// <summary>
		/// Loads a new database over the old one
		/// </summary>
		/// <param name="database">Configuration cache Database loaded from file store</param>
		void Load(T database);

		/// <summary>
		/// Merges the in-memory database with the store version.
		/// </summary>
		/// <param name="database">Configuration cache database</param>
		void Upsert(T database);

		/// <summary>
		/// Gets the in-memory version of the database.
		/// </summary>
		/// <returns>Configuration cache database</returns>
		T Get();

		/// <summary>
		/// Check config.db version upgrade with configuration cache timestamp.
		/// </summary>
		bool SyncVersionGuidMatches(Guid syncVersionGuid);
	}
}
