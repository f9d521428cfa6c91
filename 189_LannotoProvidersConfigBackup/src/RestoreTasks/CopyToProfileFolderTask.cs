/*
 * Restores configuration files from an unpacked backup into the profile folder as one
 * configuration-backup task. Run calls the steps in a fixed order: CopyConfigFiles first computes
 * parms.NewUnzipFolder, which the overrides and options copies then read, so that step must run
 * first. Plain config files are copied as they are. Protected ones are read from an AES-encrypted
 * ".enc" copy, decrypted with the password entered in the wizard, deserialized and written again
 * through a file protector chosen by the file's security type. The Tokens, overrides and Options
 * folders are copied only when the destination folder does not already exist. Last, a hidden
 * marker file may be created in the dedup service profile folder.
 */
using System;
using System.Threading.Tasks;
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Base.IO;
using System.IO;
using System.Reflection;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Security;
using Lannoto.Providers.Config.Backup.Files;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Data.MspClient;
using WelleRix.Sdk.Contracts.Data.Cache;
using Lannoto.Contracts.OffsiteServer.Data.AosMspClient;
using Lannoto.Providers.Config.Backup.TaskParams;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.JsonWebToken;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Providers.Config.Backup.Helper;

namespace Lannoto.Providers.Config.Backup.RestoreTasks
{
    /// <summary>
    /// Keeps per-instance state across calls: the protector and the AES parameters are stored in
    /// fields while files are processed, so one instance should handle one restore at a time.
    /// </summary>
    public class CopyToProfileFolderTask : IConfigBackupTask
    {
        /// <summary>
        /// One serializer is shared by the protector factory and by the deserialization of
        /// decrypted payloads.
        /// </summary>
        readonly JsonSerializer jsonSerializer = new JsonSerializer();

        public string Name { get; set; }

        /// <summary>
        /// Set again for each protected file in DecryptAndProtectFile and read later by
        /// DeserializeAndProtect, so it always holds the protector for the file currently being
        /// restored.
        /// </summary>
        private IFileProtector protectedDataFileProtector;

        /// <summary>
        /// Built lazily from the restore password on the first decryption and reused for every
        /// later .enc file this instance handles; a different password passed to the same instance
        /// later would not rebuild it.
        /// </summary>
        private ISymmetricParameters symmetricParm;

        /// <summary>
        /// Passing true skips the dedup service marker at the end of Run.
        /// </summary>
        public CopyToProfileFolderTask(bool dedupSerivceRestored = false)
        {
            Name = "CopyToProfileFolderTask";
            this.dedupSerivceRestored = dedupSerivceRestored;
        }

        private bool dedupSerivceRestored { get; set; }

        /// <summary>
        /// Throws ArgumentException unless taskParams is a ConfigRestoreParameters. Any failure in
        /// a step is logged and rethrown unchanged, so later steps do not run and the "completed"
        /// trace is written only on success.
        /// </summary>
        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log)
        {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");
            var parms = taskParams as ConfigRestoreParameters;

            if (parms == null)
            {
                throw new ArgumentException("no parameters");
            }

            try
            {
                CopyConfigFiles(parms, log);
                CopyTokensFolder(parms, log);
                // NewUnzipFolder is read here, after CopyConfigFiles has assigned it; calling
                // these copies earlier would pass a stale or empty value and they would skip with
                // a trace.
                CopyOverridesFolders(parms.NewUnzipFolder, parms.ProfileFolderParent, log);
                CopyOptionsFolders(parms.NewUnzipFolder, parms.ProfileFolderParent, log);

                if (!dedupSerivceRestored)
                {
                    CreateDedupServiceMarker(parms, log);
                }
            }
            catch (Exception ex)
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }

        /// <summary>
        /// Besides copying, this method writes parms.NewUnzipFolder, which the rest of Run depends
        /// on.
        /// </summary>
        private void CopyConfigFiles(ConfigRestoreParameters parms, ILogProvider log)
        {
            // create the profile folder (just in case)
            if (!parms.ProfileFolderParent.FolderExists())
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Creating ProfileFolderParent: " + parms.ProfileFolderParent);
                Lannoto.Base.IO.FolderOp.Create(parms.ProfileFolderParent);
            }

            // Moves the unzip folder under the renamed profile by keeping the part of UnzipFolder
            // after ProfileFolderParent. For example, parent "C:\P", unzip "C:\P\Unzip" and
            // renamed "C:\P.old" give "C:\P.old\Unzip". UnzipFolder must be at least as long as
            // ProfileFolderParent, or Substring throws.
            parms.NewUnzipFolder = parms.RenamedProfileFolder + parms.UnzipFolder.Substring(parms.ProfileFolderParent.Length);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Unzip folder: " + parms.NewUnzipFolder);

            foreach (var config in parms.SourceFiles)
            {
                // Protected files never take the plain copy path; their contents come only from
                // the .enc file.
                if (config.Protected)
                {
                    DecryptAndProtectFile(config, parms, log);
                }
                else
                {
                    // copy config file
                    var sourceFile = Paths.Combine(parms.NewUnzipFolder, Paths.GetFileName(config.FileName));
                    var destFile = config.FullFileName;

                    log.Trace(this, MethodInfo.GetCurrentMethod(), "CopyFrom: " + sourceFile);

                    string destFolder = Paths.GetDirectoryName(destFile);
                    if (!destFolder.FolderExists())
                    {
                        log.Trace(this, MethodInfo.GetCurrentMethod(), "Creating profile subfolder: " + destFolder);
                        FolderOp.Create(destFolder);
                    }

                    log.Trace(this, MethodInfo.GetCurrentMethod(), "CopyTo: " + destFile);

                    // A missing source file is skipped without a trace, though its destination
                    // folder has already been created above.
                    if (sourceFile.FileExists())
                    {
                        // Last argument true lets an existing destination file be overwritten.
                        FileOp.SafeCopy(sourceFile, destFile, true);
                    }
                }
            }
        }

        /// <summary>
        /// The password rule is strict in both directions: an .enc file without a password cancels
        /// the restore, and a password given when no protected file has an .enc file also cancels it.
        /// </summary>
        private void DecryptAndProtectFile(IConfigFile file, ConfigRestoreParameters parms, ILogProvider log)
        {
            // The protector is picked by file.SecurityType, so files with different security types
            // in one restore each get their own protector.
            protectedDataFileProtector = AosConfigHelper.GetProtectedDataFileProtectorByType(file.SecurityType, jsonSerializer);

            string encryptFilePath = Paths.Combine(parms.NewUnzipFolder, Paths.GetFileName(file.FileName)) + ".enc";

            // A protected file without its own .enc file does not fail by itself; it is logged and
            // left unrestored, unless the password rule in the else branch applies.
            if (File.Exists(encryptFilePath))
            {
                if (string.IsNullOrEmpty(parms.AttachConfigRestorePassword))
                {
                    throw new OperationCanceledException("OBS Attach Config Password not provided in the wizard.");
                }

                // Decrypt by password
                string decryptedStr = UnProtectByPassword(parms, encryptFilePath, log);

                // Deserialize & Protect by originals
                DeserializeAndProtect(file, decryptedStr);
            }
            else
            {
                // With a password given, this looks through all source files, so restore carries
                // on as long as at least one protected file has an .enc copy.
                if (!string.IsNullOrEmpty(parms.AttachConfigRestorePassword) && !AnyProtectedBackupExists(parms))
                {
                    throw new OperationCanceledException("OBS Attach Config Password was provided in the wizard but not needed as no CP files were backed up.");
                }

                log.Trace(this, MethodInfo.GetCurrentMethod(), "CP backup file " + encryptFilePath + " not found. This is normal if OBS its not registered.");
            }
        }

        private bool AnyProtectedBackupExists(ConfigRestoreParameters parms)
        {
            foreach (var config in parms.SourceFiles)
            {
                if (config.Protected && File.Exists(Paths.Combine(parms.NewUnzipFolder, Paths.GetFileName(config.FileName)) + ".enc"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the whole .enc file as text and decrypts it with AES parameters derived from the
        /// wizard password; a wrong password surfaces as whatever exception PkcManager throws and
        /// aborts Run.
        /// </summary>
        private string UnProtectByPassword(ConfigRestoreParameters parms, string encryptFilePath, ILogProvider log)
        {
            var password = parms.AttachConfigRestorePassword;

            if (symmetricParm == null)
            {
                symmetricParm = PkcManager.AesGenerateSymmetricParameters(password, false);
            }

            return PkcManager.AesDecrypt(File.ReadAllText(encryptFilePath), symmetricParm);
        }

        /// <summary>
        /// Chooses the payload type by exact runtime type equality, so a subclass of one of the
        /// three file classes matches none of them. An unmatched type writes nothing, though the
        /// destination folder is still created.
        /// </summary>
        private void DeserializeAndProtect(IConfigFile file, string decryptedStr)
        {
            Type currType = file.GetType();

            string destFile = file.FullFileName;
            // The directory is created before the type check so SerializeAndProtect can write the
            // file.
            Base.IO.FolderOp.Create(Path.GetDirectoryName(destFile));

            if (typeof(CmcData2File) == currType)
            {
                // Decrypted JSON is turned back into its object and handed to the protector, which
                // writes it to destFile protected again.
                var agentLoginDetails = jsonSerializer.Deserialize<AgentLoginDetails>(decryptedStr);
                protectedDataFileProtector.SerializeAndProtect(agentLoginDetails, destFile);
            }

            if (typeof(CloudData1File) == currType)
            {
                var authCache = jsonSerializer.Deserialize<AuthenticationCache>(decryptedStr);
                protectedDataFileProtector.SerializeAndProtect(authCache, destFile);
            }

            if (typeof(ConnectionManagerFile) == currType)
            {
                var aosMspDetails = jsonSerializer.Deserialize<AosMspDetails>(decryptedStr);
                protectedDataFileProtector.SerializeAndProtect(aosMspDetails, destFile);
            }
        }

        /// <summary>
        /// Tokens are read from the renamed profile folder itself, not from the unzip folder used
        /// by the other copy steps.
        /// </summary>
        private void CopyTokensFolder(ConfigRestoreParameters parms, ILogProvider log)
        {
            // copy the non-secured tokens (for FB cloud support)
            var backupTokenFolder = Paths.Combine(parms.RenamedProfileFolder, FileAndFolderNames.ProfileFolderTokensFolderParent);
            var destinationTokenFolder = Paths.Combine(parms.ProfileFolderParent, FileAndFolderNames.ProfileFolderTokensFolderParent);

            // An existing Tokens folder is kept as it is, with no merge of individual files.
            if (destinationTokenFolder.FolderExists()) // we do not replace the existing Tokens folder (can't tell which one is newer)
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Skipping Tokens copy because Tokens folder already exists: " + destinationTokenFolder);
                return;
            }

            if (backupTokenFolder.FolderExists())
            {
                var tokenFiles = Directory.GetFiles(backupTokenFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Tokens folder: " + backupTokenFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Tokens found: " + tokenFiles.Length);
                // The destination folder is created before the loop because it did not exist when
                // the check above was made.
                FolderOp.Create(destinationTokenFolder);

                foreach (var tokenFile in tokenFiles)
                {
                    var fileName = Paths.GetFileName(tokenFile);
                    var destFile = Paths.Combine(destinationTokenFolder, fileName);

                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Token CopyFrom: " + tokenFile);
                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Token CopyTo: " + destFile);

                    FileOp.SafeCopy(tokenFile, destFile, true);
                }
            }
            else
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "No tokens to copy, previous Tokens folder not found: " + backupTokenFolder);
            }
        }

        /// <summary>
        /// Copies every top-level file of the backup overrides folder; subfolders are not walked.
        /// Returns early with a trace when either path is null or empty.
        /// </summary>
        private void CopyOverridesFolders(string renamedBackupFolder, string destinationFolderParent, ILogProvider log)
        {
            if (string.IsNullOrEmpty(renamedBackupFolder) || string.IsNullOrEmpty(destinationFolderParent))
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Skipping overrides copy a parameter is not supplied");
                log.Trace(this, MethodInfo.GetCurrentMethod(), "renamedBackupFolder     : " + renamedBackupFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "destinationFolderParent : " + destinationFolderParent);
                return;
            }

            // copy the override files
            var backupOverrideFolder = Paths.Combine(renamedBackupFolder, FileAndFolderNames.OverrideFolder);
            var destinationOverrideFolder = Paths.Combine(destinationFolderParent, FileAndFolderNames.OverrideFolder);

            // Once the destination overrides folder exists, none of its files are replaced, even
            // ones that differ in the backup.
            if (destinationOverrideFolder.FolderExists()) // we do not replace the existing overrides folder (can't tell which one is newer)
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Skipping overrides copy because overrides folder already exists: " + destinationOverrideFolder);
                return;
            }

            if (backupOverrideFolder.FolderExists())
            {
                var overrideFiles = Directory.GetFiles(backupOverrideFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Overrides folder: " + backupOverrideFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Overrides found: " + overrideFiles.Length);

                foreach (var overrideFile in overrideFiles)
                {
                    var fileName = Paths.GetFileName(overrideFile);
                    var destFile = Paths.Combine(destinationOverrideFolder, fileName);

                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Override CopyFrom: " + overrideFile);
                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Override CopyTo: " + destFile);

                    FileOp.SafeCopy(overrideFile, destFile, true);
                }
            }
            else
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "No overrides to copy, previous overrides folder not found: " + backupOverrideFolder);
            }
        }

        /// <summary>
        /// Copies two folders in turn, the profile Options folder and then StoreService\Options,
        /// each holding top-level files only.
        /// </summary>
        private void CopyOptionsFolders(string renamedBackupFolder, string destinationFolderParent, ILogProvider log)
        {
            if (string.IsNullOrEmpty(renamedBackupFolder) || string.IsNullOrEmpty(destinationFolderParent))
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Skipping options copy a parameter is not supplied");
                log.Trace(this, MethodInfo.GetCurrentMethod(), "renamedBackupFolder     : " + renamedBackupFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "destinationFolderParent : " + destinationFolderParent);
                return;
            }

            // copy the Options files
            var backupOptionsFolder = Paths.Combine(renamedBackupFolder, "Options");
            var destinationOptionsFolder = Paths.Combine(destinationFolderParent, "Options");

            // This return ends the whole method, so an existing destination Options folder also
            // skips the StoreService options copy below.
            if (destinationOptionsFolder.FolderExists()) // we do not replace the existing Options folder (can't tell which one is newer)
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Skipping options copy because options folder already exists: " + destinationOptionsFolder);
                return;
            }

            if (backupOptionsFolder.FolderExists())
            {
                var optionsFiles = Directory.GetFiles(backupOptionsFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Options folder: " + backupOptionsFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Options found: " + optionsFiles.Length);

                foreach (var optionsFile in optionsFiles)
                {
                    var fileName = Paths.GetFileName(optionsFile);
                    var destFile = Paths.Combine(destinationOptionsFolder, fileName);

                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Options CopyFrom: " + optionsFile);
                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Options CopyTo: " + destFile);

                    FileOp.SafeCopy(optionsFile, destFile, true);
                }
            }
            else
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "No options to copy, previous options folder not found: " + backupOptionsFolder);
            }

            // Copy service options
            var serviceStoreOptionsFolder = Path.Combine(Path.Combine(renamedBackupFolder, "StoreService"), "Options");
            var serviceStoreOptionsDestinationOptionsFolder = Path.Combine(Path.Combine(destinationFolderParent, "StoreService"), "Options");

            // Like the other folders, an existing destination StoreService\Options folder is left
            // as it is.
            if (serviceStoreOptionsDestinationOptionsFolder.FolderExists())
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Skippin store service options folder as it already exists: " + serviceStoreOptionsDestinationOptionsFolder);
                return;
            }


            if (serviceStoreOptionsFolder.FolderExists())
            {
                var optionsFiles = Directory.GetFiles(serviceStoreOptionsFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Store service options folder: " + serviceStoreOptionsFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Store service options found: " + optionsFiles.Length);

                foreach (var optionsFile in optionsFiles)
                {
                    var fileName = Paths.GetFileName(optionsFile);
                    var destFile = Paths.Combine(serviceStoreOptionsDestinationOptionsFolder, fileName);

                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Options CopyFrom: " + optionsFile);
                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Options CopyTo: " + destFile);

                    FileOp.SafeCopy(optionsFile, destFile, true);
                }
            }
            else
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "No service store options to copy, previous options folder not found: " + serviceStoreOptionsFolder);
            }
        }

        /// <summary>
        /// Does nothing when no dedup service profile folder is set.
        /// </summary>
        private void CreateDedupServiceMarker(ConfigRestoreParameters parms, ILogProvider log)
        {
            if (String.IsNullOrEmpty(parms.ProfileFolderDedupServiceParent))
            {
                return;
            }

            var markerFile = Paths.Combine(parms.ProfileFolderDedupServiceParent, FileAndFolderNames.ConfigRestoreMarker);
            // This trace is written before the existence check, so it also appears when an
            // existing marker is kept.
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Creating config restore marker: " + markerFile);

            // An existing marker is left as it is, so repeated restores do not change it.
            if (markerFile.FileExists()) // we dont overwrite if the marker file exists
            {
                return;
            }

            // creathe the marker file
            using (FileStream markerStream = new CompatibleFileStream(markerFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, FileOp.FileAttrib.Hidden, log))
            {
            }
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Marker created");
        }
    }
}
