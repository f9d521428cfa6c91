/*
 * Gives access to configuration storage: it hands out contexts and units of work built from one
 * connection provider and connection string, keeps the stored schema version in step with the
 * SchemaVersion constant, and reads and writes three settings objects as JSON files.
 * CreateConfigSchema has the data definition builder create and update tables first, then checks
 * the version inside a writable unit of work. Each file-based method resolves its path from
 * FileSystem and uses the shared JsonSerializer.
 */
using System;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using Lannoto.Providers.Config.Repositories;

namespace Lannoto.Providers.Config
{
    public class ConfigProvider : IConfig
    {
        private readonly IDatabase connectionProvider;
        private readonly ConnectionStringDetails connectionStringDetails;
        private readonly IDataDefinitionBuilder dataDefinitionBuilder;
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();

        /// <summary>
        /// Key of the Globals row whose Value holds the stored schema version as text.
        /// </summary>
        private const string SchemaKey = "SchemaVersion";
        public const int SchemaVersion = 100;//update schema number when we have db changes that require wipeout/reconfigure.
        

        public ConfigProvider(IDatabase connectionProvider, IDataDefinitionBuilder dataDefinitionBuilder, ConnectionStringDetails connectionStringDetails)
        {
            this.connectionProvider = connectionProvider ?? throw new ArgumentNullException("database");
            this.dataDefinitionBuilder = dataDefinitionBuilder ?? throw new ArgumentNullException("dataDefinitionBuilder");
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException("connectionStringDetails");
        }

        public string DatabasePath => connectionStringDetails.DataSource;

        /// <summary>
        /// Each call constructs a new ConfigContext, which the caller owns and disposes.
        /// </summary>
        public IConfigContext GetDbContext(bool readonlyMode)
        {
            return new ConfigContext(connectionProvider, connectionStringDetails, readonlyMode);
        }

        public IConfigUow GetConfigUow(bool readonlyMode)
        {
            return new ConfigUow(connectionProvider, connectionStringDetails, readonlyMode);
        }

        public void CreateConfigSchema()
        {
            dataDefinitionBuilder.CreateConfigData(); // make sure we have the latest table columns for new users
            dataDefinitionBuilder.UpdateConfigData(); // make sure we have the latest table columns for existing users

            // Opened writable because an upgrade writes the version global and commits; the using
            // block disposes it on the early return and on the throw as well.
            using (var uow = GetConfigUow(false))
            {
                int storedVersion;
                // A missing row gives a null Value, and TryParse then fails and leaves
                // storedVersion at 0, as it does for non-numeric text; 0 takes the upgrade path.
                int.TryParse(uow.Globals.Get(SchemaKey)?.Value, out storedVersion);

                // With the constant at 100: stored 100 returns unchanged, stored 0 upgrades and
                // commits, stored 150 throws because the database is newer than this code.
                if (storedVersion == SchemaVersion)
                    return;
                else if (storedVersion < SchemaVersion)
                {
                    UpgradeConfigSchema(uow, storedVersion);
                    // The commit runs only after UpgradeConfigSchema returns; if it throws,
                    // nothing is committed here.
                    uow.SaveChanges();
                }
                else
                    throw new InvalidOperationException(
                        $"The table version {storedVersion} is higher than the current version {SchemaVersion}.");
            }
        }


        #region File based settings
        /// <summary>
        /// Checks the path before the argument, throwing NullReferenceException for an empty
        /// location and ArgumentNullException for a null object, then serializes the whole object
        /// to the file. The two Save methods below follow the same pattern with their own
        /// locations.
        /// </summary>
        public void SaveLicenseDetails(LicenseDetails licenseDetails)
        {
            var filename = FileSystem.GetLicenseDetailsLocation();
            if (string.IsNullOrEmpty(filename))
                throw new NullReferenceException("filename");

            if (licenseDetails == null)
                throw new ArgumentNullException("licenseDetails");

            this.jsonSerializer.SerializeToDisk(licenseDetails, filename);
        }
        public void SaveAppSavedSettings(AppSavedSetting appSavedSettings)
        {
            var filename = FileSystem.GetAppSavedSettingsLocation();
            if (string.IsNullOrEmpty(filename))
                throw new NullReferenceException("filename");

            if (appSavedSettings == null)
                throw new ArgumentNullException("appSavedSettings");

            this.jsonSerializer.SerializeToDisk(appSavedSettings, filename);
        }

        public void SaveProtectedSavedSettings(ConnectionDetail connectionDetails)
        {
            var filename = FileSystem.GetProtectedSavedSettignsLocation();
            if (string.IsNullOrEmpty(filename))
                throw new NullReferenceException("filename");

            if (connectionDetails == null)
                throw new ArgumentNullException("connectionDetails");

            this.jsonSerializer.SerializeToDisk(connectionDetails, filename);
        }

        /// <summary>
        /// Reads the whole file back through the same serializer after the same path check; the
        /// other two Get methods repeat this with their own locations.
        /// </summary>
        public LicenseDetails GetLicenseDetails(string consoleUniqueId)
        {
            var filename = FileSystem.GetLicenseDetailsLocation();
            if (string.IsNullOrEmpty(filename))
                throw new NullReferenceException("filename");

            var result = this.jsonSerializer.DeserializeFromDisk<LicenseDetails>(filename);
            return result;
        }

        public AppSavedSetting GetAppSavedSettings()
        {
            var filename = FileSystem.GetAppSavedSettingsLocation();
            if (string.IsNullOrEmpty(filename))
                throw new NullReferenceException("filename");

            var result = this.jsonSerializer.DeserializeFromDisk<AppSavedSetting>(filename);
            return result;
        }

        public ConnectionDetail GetProtectedSavedSettings()
        {
            var filename = FileSystem.GetProtectedSavedSettignsLocation();
            if (string.IsNullOrEmpty(filename))
                throw new NullReferenceException("filename");

            var result = this.jsonSerializer.DeserializeFromDisk<ConnectionDetail>(filename);
            return result;
        }


        #endregion

        /// <summary>
        /// Only versions 0 and the current one complete: 0 runs the host default fix and is then
        /// treated as current, so the version global gets written. A stored 50, for example, passes
        /// neither check and reaches the throw, naming 50 and 100.
        /// </summary>
        static void UpgradeConfigSchema(IConfigUow uow, int previousVersion)
        {
            if (previousVersion == 0)
            {
                Tracer.Info($"Upgrading schema from version 0 to {SchemaVersion}", typeof(ConfigProvider), "UpgradeConfigSchema");
                // Runs through the same unit of work, so these changes commit together with the
                // version row.
                Hosts.FixHostDefaults(uow, HostType.LannotoDrive, default(int?));
                previousVersion = SchemaVersion;
            }


            // INTENTION:
            //
            // Upgrade path for increasing schema versions should sequentially step
            // through upgrading to increasing version numbers, until it reaches
            // the current version. Upgrade code should be written to handle this.
            //
            // e.g.
            // 
            //              VERSION_1 -> VERSION_2 -> VERSION_3 -> VERSION_4
            // Ver 1:			Start
            // Ver 2:			v1  --> END
            // Ver 3:			v1  --> v2     --> END
            // Ver 4:			v1  --> v2     --> v3     --> END
            // Ver 5:			v1  --> v2     --> v3     --> v4     --> END

            if (previousVersion == SchemaVersion)
            {
                // Stored as text so CreateConfigSchema can parse it on the next run; the caller
                // commits it.
                uow.Globals.Set(new Global() { Key = SchemaKey, Value = SchemaVersion.ToString() });
                return;
            }

            throw new InvalidOperationException($"Upgrade process from version {previousVersion} to {SchemaVersion} failed.");
        }
    }
}
