/*
 * Turns protected configuration files into password-encrypted copies for a config backup. Run gets
 * the restore password from AosConfigHelper. If it is set, Run sends each source file that is
 * marked protected and exists at its full path through UnProtectAndEncryptFile. That method reads
 * the protected copy under the destination folder, not at the full path, and has UnProtect decrypt
 * it and re-serialize it to JSON. It then passes the text to ProtectByPassword for AES encryption.
 * The password lives in a field that Run fills, so ProtectByPassword only works after Run has set
 * it.
 */
using System;
using System.Reflection;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.JsonWebToken;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Providers.Config.Backup.TaskParams;
using Lannoto.Providers.Config.Backup.Helper;
using Lannoto.Providers.Config.Backup.Files;
using Lannoto.Contracts.Data.MspClient;
using WelleRix.Sdk.Contracts.Data.Cache;
using Lannoto.Contracts.OffsiteServer.Data.AosMspClient;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Security;
using Lannoto.Base.IO;

namespace Lannoto.Providers.Config.Backup.BackupTasks
{
	/// <summary>
	/// This task takes all protected files, unprotects their content and encrypts it
	/// with the configured restore password using AES. The encrypted data is stored in a ".enc" file
	/// beside the original file in the destination folder.
	/// </summary>
	public class UnProtectAndEncryptCmcFilesTask : IConfigBackupTask
	{
		public string Name { get; set; }
		private IFileProtector protectedDataFileProtector;
		private readonly JsonSerializer jsonSerializer = new JsonSerializer();
		/// <summary>
		/// Filled by Run on each call and read by ProtectByPassword; a null or empty value makes
		/// Run skip every file.
		/// </summary>
		private string attachRestorePasswd;
		
		public UnProtectAndEncryptCmcFilesTask()
		{
			Name = "UnProtectAndEncryptCmcFiles";
		}

		public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log)
		{
			var methodBase = MethodBase.GetCurrentMethod();
			log.Trace(this, methodBase, $"Task: {Name} started >>>");
			var parms = taskParams as ConfigBackupParameters;
			if (parms == null)
			{
				throw new ArgumentException("no previous results");
			}

			attachRestorePasswd = AosConfigHelper.GetAttachConfigPassword(parms.Database, parms.DestinationFolder, log);
			if (!string.IsNullOrEmpty(attachRestorePasswd))
			{
				foreach (var file in parms.SourceFiles)
				{
					// Files that are unprotected or missing at their full path are skipped without
					// a log entry.
					if (file.Protected && FileOp.Exists(file.FullFileName))
					{
						UnProtectAndEncryptFile(file, parms, log);
					}
				}
			}
			else
			{
				log.Trace(this, methodBase, "OBS CP config backup password was not set. Therefore CP files are skipped.");
			}

			log.Trace(this, methodBase, $"Task: {Name} completed <<<");
		}

		private string UnProtect(IConfigFile file, string destinationPath)
		{
			// The protector is chosen anew for each file from its SecurityType, and each call
			// overwrites the field.
			protectedDataFileProtector = AosConfigHelper.GetProtectedDataFileProtectorByType(file.SecurityType, jsonSerializer);
			var filePath = Paths.Combine(destinationPath, file.FileName);
			var fileType = file.GetType();
			// Types are compared exactly, so a subclass of a listed file type falls through to the
			// NotSupportedException, which leaves Run and stops the remaining files.
			if (typeof(CmcData2File) == fileType)
			{
				var cmcData2 = protectedDataFileProtector.UnprotectAndDeserialize<AgentLoginDetails>(filePath);
				return jsonSerializer.Serialize(cmcData2, false);
			}
			if (typeof(CloudData1File) == fileType)
			{
				var cloudData1 = protectedDataFileProtector.UnprotectAndDeserialize<AuthenticationCache>(filePath);
				return jsonSerializer.Serialize(cloudData1, false);
			}
			if (typeof(ConnectionManagerFile) == fileType)
			{
				var mspConfig = protectedDataFileProtector.UnprotectAndDeserialize<AosMspDetails>(filePath);
				return jsonSerializer.Serialize(mspConfig, false);
			}
		    throw new NotSupportedException($"Type {fileType} not supported.");
		}

		private void ProtectByPassword(ConfigBackupParameters parms, string unProtectedString, string encryptFilePath, ILogProvider log)
		{			
			// Key parameters are derived from the password again on every call.
			var param = PkcManager.AesGenerateSymmetricParameters(attachRestorePasswd, false);
			var encryptedString = PkcManager.AesEncrypt(unProtectedString, param);
			// CreateText overwrites an existing .enc file, and WriteLine adds a line break after
			// the encrypted text.
			using (StreamWriter new_text = File.CreateText(encryptFilePath))
			{
				new_text.WriteLine(encryptedString);
			}
		}

		private void UnProtectAndEncryptFile(IConfigFile file, ConfigBackupParameters parms, ILogProvider log)
		{
			var destinationPath = parms.DestinationFolder;
			// For FileName "cmc.dat" this yields the destination folder joined with "cmc.dat",
			// plus ".enc", giving "cmc.dat.enc" in that folder.
			var encryptFilePath = Paths.Combine(destinationPath, file.FileName) + ".enc";

			string unProtectedString = UnProtect(file, destinationPath);
			ProtectByPassword(parms, unProtectedString, encryptFilePath, log);
		}
	}
}
