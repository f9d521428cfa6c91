/*
 * Reads the stored attach-config password from the ConfigData file in a given folder, and picks a
 * file protector for a backup file security type. GetAttachConfigPassword opens a unit of work on
 * a ConfigProvider from GetConfigProvider, finds the credential by a constant id and resolves its
 * password through the protected-data store. GetProtectedDataFileProtectorByType maps Default and
 * CloudSdk to protectors that differ only in their entropy constant. Any other type throws.
 */
using System.Reflection;
using System.Security.Cryptography;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers; //JsonSerializer
using Lannoto.Contracts.Data.ConfigBackup;  //ConfigBackupFileSecurityTypes
using Lannoto.Contracts.Data.Database;      //ConnectionStringDetails
using Lannoto.Contracts.Interfaces.Config;  //IConfigUow
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Config.Backup.Helper {
	public static class AosConfigHelper {
		public static string GetAttachConfigPassword(IDatabase database, string destinationFolder, ILogProvider log) {
			//Open ConfigData file...
			using (var uow = GetConfigProvider(database, destinationFolder, log).GetConfigUow(true)) {
				var credKey = TaskParams.Constants.AttachConfigUserId;
				// The 'as' cast means a credential of another type counts as missing, just like an
				// absent one.
				var cred = uow.Credentials.Get(credKey) as UserAccountCredential;
				if (cred == null) {
					//no credential found - no password to return
					return null;
				}
			    // The credential's Password is used as a lookup key into ProtectedDatas, and the
			    // returned object's Value is what the caller gets. The unit of work is disposed
			    // when the method returns.
			    var passwordObj = uow.ProtectedDatas.GetValue(cred.Password);
			    return passwordObj.Value;
			}
		}

		private static ConfigProvider GetConfigProvider(IDatabase database,
			string destinationFolder, ILogProvider log) {

		    // The data source is the ConfigData file directly inside destinationFolder, with
		    // foreign key support off.
		    var cnStrDetails = new ConnectionStringDetails {
		        DataSource = Paths.Combine(destinationFolder, TaskParams.Constants.ConfigDataFileName),
		        ForeignKeySupport = false,
		        Password = ""
		    };

		    log.Trace(MethodBase.GetCurrentMethod().Name, "ConfigData.dat path: " + cnStrDetails.DataSource);

		    var dataDefinitionBuilder = new OffsiteServer.Config.Helpers.DataDefinitionBuilder(database, cnStrDetails);
		    return new ConfigProvider(database, dataDefinitionBuilder, cnStrDetails);
		}

		/// <summary>
		/// Callers must only pass protected types: None or any other value ends in
		/// NotSupportedException. Both supported cases use LocalMachine scope.
		/// </summary>
		public static ProtectedDataFileProtector GetProtectedDataFileProtectorByType(ConfigBackupFileSecurityTypes securityType, JsonSerializer jsonSerializer) {
			switch (securityType) {
				case ConfigBackupFileSecurityTypes.Default:
					return new ProtectedDataFileProtector(jsonSerializer, TaskParams.Constants.DeafultEntropyKey, DataProtectionScope.LocalMachine);
				case ConfigBackupFileSecurityTypes.CloudSdk:
					return new ProtectedDataFileProtector(jsonSerializer, TaskParams.Constants.CloudEntropyKey, DataProtectionScope.LocalMachine);
				default:
					throw new System.NotSupportedException(string.Format("Security type {0} not supported.", securityType));
			}
		}
	}
}
