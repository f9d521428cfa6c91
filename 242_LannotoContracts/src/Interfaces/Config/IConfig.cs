using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Interfaces.Config
{
	/// <summary>
	/// Entry point to the configuration database file and its settings.
	/// </summary>
	public interface IConfig
	{
		/// <summary>
		/// Must run before any context or unit of work is opened on a new database.
		/// </summary>
		void CreateConfigSchema();

		string DatabasePath { get; }

		/// <summary>
		/// Passing true opens a context that is only meant for reads.
		/// </summary>
		IConfigContext GetDbContext(bool readonlyMode);

		/// <summary>
		/// Entry point property for all database CRUD operations.
		/// All write operations must be wrapped with a Commit() method,
		/// and we then return StatusCodes.Updated. The Commit()'s implementation has built-in error handling.
		/// </summary>
		IConfigUow GetConfigUow(bool readonlyMode = false);

		/// <summary>
		/// Licence details are saved and read back by console unique id.
		/// </summary>
		void SaveLicenseDetails(LicenseDetails licenseDetails);

		void SaveAppSavedSettings(AppSavedSetting appSavedSettings);

		/// <summary>
		/// Connection details are kept apart from the general app settings.
		/// </summary>
		void SaveProtectedSavedSettings(ConnectionDetail connectionDetails);

		LicenseDetails GetLicenseDetails(string consoleUniqueId);

		AppSavedSetting GetAppSavedSettings();

		ConnectionDetail GetProtectedSavedSettings();
	}
}
