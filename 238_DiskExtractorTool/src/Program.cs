/*
 * Walks an operator through restoring virtual disk image files from a deduplicated backup
 * repository into a local folder, using console prompts. Main builds a RestoreSession, and Run
 * calls its steps in a fixed order: backup location, VM, version, encryption key, disks, output
 * folder, restore and summary. Each step fills session fields that later steps read, such as
 * backupLocation, realms and entities, selectedEntity, selectedEntityVersion, encryptionKey,
 * disks, tempMappingPath and targetBackupLocation. Entity identifiers are turned into pipe-joined
 * strings and back so that duplicate entries can be merged. Disposing the session drops any
 * network mapping it made and removes its temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using Lannoto.Base.IO;
using Lannoto.Base.VirtualDisks;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Streams;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Logging;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.SqliteManagement;

using System.IO;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Base.Drives;
using System.Threading;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Interfaces.BackupAgents;
using System.Security.Cryptography;
using System.Text;
using DiscUtils.Vmdk;
using DiscUtils;

namespace DiskExtractorTool
{
    /// <summary>
    /// Holds the static helpers for entity identifiers and the Main entry point; the restore
    /// workflow itself lives in the nested RestoreSession.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Both arguments must be non-null, and each cast below assumes that an identifier
        /// reporting a given EntityType is an instance of the matching class. Types are compared
        /// first, so the ids of mismatched types are never examined.
        /// </summary>
        private static bool CompareEntityIdentifiers(EntityIdentifier a, EntityIdentifier b)
        {
            if (a.EntityType != b.EntityType) return false;

            switch (a.EntityType)
            {
                case EntityIdentifier.EntityTypes.VirtualMachine:
                    var vma = (VirtualMachineIdentifier)a;
                    var vmb = (VirtualMachineIdentifier)b;

                    // A virtual machine matches only when the VM id, the cluster id and the
                    // customer id all agree. A null and an empty cluster id compare equal, but for
                    // the other ids a null and an empty value do not.
                    if (!String.Equals(vma.VmId, vmb.VmId, StringComparison.OrdinalIgnoreCase)) return false;
                    if (!String.Equals(vma.ClusterId ?? String.Empty, vmb.ClusterId ?? String.Empty, StringComparison.OrdinalIgnoreCase)) return false;
                    if (!String.Equals(vma.CustomerId, vmb.CustomerId, StringComparison.OrdinalIgnoreCase)) return false;
                    break;
                // A physical machine matches on its machine id and customer id, both compared
                // ordinally without case; here a null matches only another null.
                case EntityIdentifier.EntityTypes.PhysicalMachine:
                    var pma = (PhysicalMachineIdentifier)a;
                    var pmb = (PhysicalMachineIdentifier)b;

                    if (!String.Equals(pma.PmId, pmb.PmId, StringComparison.OrdinalIgnoreCase)) return false;
                    if (!String.Equals(pma.CustomerId, pmb.CustomerId, StringComparison.OrdinalIgnoreCase)) return false;
                    break;
            }

            // Entity types other than the two handled above fall through the switch, so two
            // identifiers of such a type compare equal on type alone.
            return true;
        }

        /// <summary>
        /// Builds a flat key that PopulateEntities can deduplicate with Distinct, and that
        /// UnstringifyEntityIdentifier can read back. Null ids become empty strings, so a VM with
        /// customer "C1", no cluster and VM id "V9" gives "C1||V9", while a physical machine gives
        /// the two-field form "C1|P4".
        /// </summary>
        private static string StringifyEntityIdentifier(EntityIdentifier a)
        {
            switch (a.EntityType)
            {
                case EntityIdentifier.EntityTypes.VirtualMachine:
                    var vma = (VirtualMachineIdentifier)a;
                    return (vma.CustomerId ?? String.Empty) + "|" + (vma.ClusterId ?? String.Empty) + "|" + (vma.VmId ?? String.Empty);
                case EntityIdentifier.EntityTypes.PhysicalMachine:
                    var pma = (PhysicalMachineIdentifier)a;
                    return (pma.CustomerId ?? String.Empty) + "|" + (pma.PmId ?? String.Empty);
            }

            // Only the two machine types can be stringified; any other type ends up here.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Inverts StringifyEntityIdentifier by counting the fields: two fields make a physical
        /// machine and three make a VM. Ids that were null before stringifying come back as empty
        /// strings, so "C1||V9" yields a VM whose cluster id is "" rather than null;
        /// UpdateSelectedEntityId later turns an empty customer id back into null.
        /// </summary>
        private static EntityIdentifier UnstringifyEntityIdentifier(string s)
        {
            var parts = s.Split('|');
            if (parts.Length == 2)
            {
                return new PhysicalMachineIdentifier()
                {
                    CustomerId = parts[0],
                    PmId = parts[1],
                };
            }
            else if (parts.Length == 3)
            {
                // The three parts are passed in the same order in which StringifyEntityIdentifier
                // wrote them.
                return new VirtualMachineIdentifier(parts[0], parts[1], parts[2]);
            }

            throw new InvalidOperationException();
        }

        [STAThread]
        static void Main()
        {
            // The logger is declared outside the try block so the catch can still log. It stays
            // null if the session constructor fails before the log provider is created, which is
            // why the catch uses a null-conditional call.
            ILogProvider logger = null;
            try
            {
                // The using block makes sure Dispose runs even when a step throws, so network
                // mappings and the temp folder are released before the error is shown.
                using (var session = new RestoreSession(out logger))
                {
                    session.Run();
                }
            }
            catch (Exception e)
            {
                // Only the top-level message reaches the console; the full exception chain,
                // including the inner exceptions wrapped by the session steps, goes to the log
                // file.
                Console.Clear();
                Console.WriteLine($"Error: { e.Message }");
                Console.WriteLine();
                logger?.Trace(nameof(Main), "An unexpected error has occurred", e);
            }
        }

        /// <summary>
        /// Holds the state of one interactive restore. Each public step method reads the fields
        /// filled by the steps before it, so the methods must run in the order Run uses.
        /// </summary>
        class RestoreSession : IDisposable
        {
            /// <summary>
            /// The source repository root. It is either a local drive path or a UNC path that has
            /// been mapped through netPaths.
            /// </summary>
            private BackupLocation backupLocation;
            private readonly IConfigurationProvider config;
            private IProfileFolderProvider profileFolder;
            private readonly IProductBrandManager brand;
            private readonly TempFolder tempFolder;
            private readonly ILogProvider logger;
            private readonly NetworkPaths netPaths;
            /// <summary>
            /// Every realm found under the primary and secondary repository folders, each flagged
            /// with its side and its key check value.
            /// </summary>
            private Realm[] realms;
            /// <summary>
            /// Each entry is (primary side, entity identifier, display name), deduplicated and
            /// sorted with primary entries first by PopulateEntities.
            /// </summary>
            private (bool, EntityIdentifier, string)[] entities;
            private (bool, EntityIdentifier, string) selectedEntity;
            /// <summary>
            /// Pairs of (realm entity, UTC version timestamp). PopulateEntityVersions fills it, and
            /// SelectVersion shows it in list order.
            /// </summary>
            private readonly List<(Realm.Entity, DateTime)> selectedEntityVersions = new List<(Realm.Entity, DateTime)>();
            /// <summary>
            /// With this left false, GetRestoreStream picks the output container format from the
            /// file extension.
            /// </summary>
            private bool performRawFileRestore = false;
            /// <summary>
            /// Each disk is (file id, source file name, size, selected flag, output path, result).
            /// Entries start unselected, with an empty output path and Failed.
            /// </summary>
            private readonly List<(long, string, long, bool, string, Result)> disks = new List<(long, string, long, bool, string, Result)>();
            /// <summary>
            /// Stays null when the chosen version's realm has a key check value of zero; otherwise
            /// it holds the key that passed the check.
            /// </summary>
            private EncryptionKey encryptionKey = null;
            private BackupLocation targetBackupLocation;
            /// <summary>
            /// Set only after the source UNC path has been mapped, so that Dispose knows it must
            /// remove the mapping.
            /// </summary>
            private bool networkPrepared = false;
            private bool targetNetworkPrepared = false;
            /// <summary>
            /// The path of the decompressed mapping database in the temp folder. PopulateDisks
            /// writes it, and PerformRestore passes it to each restore stream.
            /// </summary>
            private string tempMappingPath;
            private (Realm.Entity, DateTime) selectedEntityVersion;


            /// <summary>
            /// Reads keys without echoing them until Enter is pressed. Backspace removes the last
            /// character, if there is one, and every other key appends its KeyChar. Pressing Enter
            /// straight away returns an empty string.
            /// </summary>
            static string ReadPassword()
            {
                var sb = new System.Text.StringBuilder();
                for (var cki = Console.ReadKey(true); cki.Key != ConsoleKey.Enter; cki = Console.ReadKey(true))
                {
                    if (cki.Key == ConsoleKey.Backspace)
                    {
                        // remove the last element if not empty
                        if (sb.Length > 0) sb.Remove(sb.Length - 1, 1);
                    }
                    else
                    {
                        sb.Append(cki.KeyChar);
                    }
                }

                return sb.ToString();
            }

            /// <summary>
            /// Construction order matters: the brand manager feeds the profile folder provider,
            /// which supplies both the log folder and the temp root. The logger is also handed back
            /// through the out parameter so Main can log failures. The log file name is the current
            /// UTC time in round-trip format, with colons replaced by hyphens because colons are
            /// not allowed in Windows file names.
            /// </summary>
            public RestoreSession(out ILogProvider logger)
            {
                this.brand = new ProductBrandManager("");
                this.profileFolder = new ProfileFolderProvider(this.brand, null, null);
                var logFile = System.IO.Path.Combine(this.profileFolder.LogFolderParent, "DiskRestore", $"{DateTime.UtcNow.ToString("o").Replace(':', '-')}.log");
                this.logger = logger = new LogProvider(logFile);
                this.config = new ConfigurationProvider(this.profileFolder, logger);
                // A GUID in "N" format (32 hex digits) gives each session its own temp subfolder,
                // which Dispose removes.
                this.tempFolder = new TempFolder(System.IO.Path.Combine(this.profileFolder.TempFolder, Guid.NewGuid().ToString("N")));
                this.netPaths = new NetworkPaths(this.logger);
            }

            /// <summary>
            /// Each step depends on fields set by the steps before it; for example, SelectDisks
            /// needs the realm and version picked earlier. Any exception stops the sequence and
            /// propagates to Main.
            /// </summary>
            public void Run()
            {
                this.SelectBackupLocation();
                this.SelectVm();
                this.SelectVersion();
                this.SelectEncryptionKey();
                this.SelectDisks();
                this.SelectOutputFolder();
                this.PerformRestore();
                this.PrintResult();
            }

            /// <summary>
            /// Repeats until the input names either an existing local folder or a reachable UNC
            /// share. Validation failures redraw the prompt with an error line, and only unexpected
            /// network setup errors escape as exceptions.
            /// </summary>
            public void SelectBackupLocation()
            {
                string error = null;
                for (; ; )
                {
                    Console.Clear();
                    if (error != null)
                    {
                        Console.WriteLine(error);
                        Console.WriteLine();
                    }

                    Console.WriteLine("Please provide the directory being used as a backup location for your VM backup");
                    Console.Write("\n> ");
                    var path = Console.ReadLine();

                    path = path.Trim();
                    // Normalises forward slashes to backslashes and drops trailing separators, so
                    // "D:/Backups/" becomes "D:\Backups". A bare drive root such as "D:\" shrinks
                    // to "D:" and then fails the length check below.
                    path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                    int colonIdx = path.IndexOf(Path.VolumeSeparatorChar);

                    // With no volume colon, the input must look like "\\server\share": at least
                    // four characters, a leading double separator, and another separator after
                    // index 2. For "\\srv\share" the next separator is at index 5 and passes;
                    // "\\srv" (no separator found, -1) and "\\\share" (separator at index 2) are
                    // rejected.
                    if (colonIdx < 0)
                    {
                        if (path.Length < 4 ||
                            !path.StartsWith($"{Path.DirectorySeparatorChar}{Path.DirectorySeparatorChar}") ||
                            path.IndexOf(Path.DirectorySeparatorChar, 2) <= 2)
                        {
                            error = "Invalid path";
                            continue;
                        }

                        Console.WriteLine("Enter domain");
                        Console.Write("\n> ");
                        var domain = Console.ReadLine();

                        Console.WriteLine("\nEnter username");
                        Console.Write("\n> ");
                        var username = Console.ReadLine();

                        Console.WriteLine("\nEnter password");
                        Console.Write("\n> ");
                        var pwd = ReadPassword();

                        Console.Clear();

                        var creds = new NetworkCredential(String.Empty, username, pwd, domain);
                        var newBackupLoc = new NetworkBackupLocation
                        {
                            UncPath = path,
                            Credential = creds
                        };

                        try
                        {
                            // With create set to false, a missing share raises
                            // DirectoryNotFoundException rather than being created. Format
                            // problems surface as InvalidDataException; both cases re-prompt, and
                            // any other failure aborts the session.
                            VerifyNetworkPath(newBackupLoc, false, logger);
                            backupLocation = newBackupLoc;
                            // Setting this flag makes Dispose remove the mapping that
                            // VerifyNetworkPath added.
                            networkPrepared = true;
                            break;
                        }
                        catch (InvalidDataException)
                        {
                            error = "Invalid path";
                            continue;
                        }
                        catch (DirectoryNotFoundException)
                        {
                            error = "Network location could not be accessed";
                            continue;
                        }
                        catch (Exception e)
                        {
                            throw new Exception("A problem was encountered while setting up network backup location", e);
                        }
                    }

                    // A local path needs its colon at index 1 and a separator right after it.
                    // "D:\Backups" becomes device "D:" and directory "Backups".
                    if (colonIdx != 1 || path.Length < 3 || path[2] != Path.DirectorySeparatorChar)
                    {
                        error = "Invalid path";
                    }
                    else
                    {
                        backupLocation = new LocalBackupLocation
                        {
                            DeviceId = path.Substring(0, 2),
                            Directory = path.Substring(3)
                        };

                        // The location's string form is checked for existence; if it is missing,
                        // the loop asks again.
                        if (FolderOp.Exists(backupLocation.ToString()))
                            break;
                        else
                            error = "The backup location directory does not exist";
                    }
                }
            }

            /// <summary>
            /// Loads every realm and the VM entities inside it, then asks for a 1-based choice. A
            /// parse failure or an out-of-range number shows the error and redraws the list.
            /// </summary>
            public void SelectVm()
            {
                Console.Clear();
                Console.WriteLine("Loading vm list");

                try
                {
                    realms = ListRealmsInBackupLocation().ToArray();
                    PopulateEntities();
                }
                catch (Exception e)
                {
                    throw new Exception("A problem was encountered while listing VMs in the backup location", e);
                }

                string error = null;
                int ch;
                for (; ; )
                {
                    Console.Clear();

                    for (int i = 0; i < entities.Length; i++)
                    {
                        var (primary, _, name) = entities[i];

                        // Left-aligned columns of width 5 and 7 give rows such as "1:    local   -
                        // web01"; primary entries are labelled local and the others offsite.
                        Console.WriteLine(String.Format("{0,-5} {1,-7} - {2}", $"{i + 1}:", primary ? "local" : "offsite", name));
                    }
                    Console.WriteLine();

                    if (error != null)
                    {
                        Console.WriteLine(error);
                        Console.WriteLine();
                    }

                    Console.WriteLine("Please choose which VM to recover the virtual disk from");
                    Console.Write("\n> ");

                    var choice = Console.ReadLine();

                    if (Int32.TryParse(choice, out ch) && ch >= 1 && ch <= entities.Length)
                    {
                        break;
                    }

                    error = "Please enter a valid number from the list above.";
                }

                // The loop exits only once ch has been validated against 1..entities.Length, so ch
                // - 1 is a valid index.
                selectedEntity = entities[ch - 1];
            }

            /// <summary>
            /// Builds the version list for the chosen entity, then asks for a 1-based index into
            /// it. Within each realm the versions are listed newest first.
            /// </summary>
            public void SelectVersion()
            {
                Console.Clear();
                Console.WriteLine("Scanning for restorable versions");

                try
                {
                    PopulateEntityVersions();
                }
                catch (Exception e)
                {
                    throw new Exception("A problem was encountered while listing restorable versions for the selected VM", e);
                }

                string error = null;
                int ch;
                for (; ; )
                {
                    Console.Clear();

                    for (int i = 0; i < selectedEntityVersions.Count; i++)
                    {
                        Console.WriteLine(String.Format("{0,-5} {1}", $"{i + 1}:", selectedEntityVersions[i].Item2));
                    }
                    Console.WriteLine();

                    if (error != null)
                    {
                        Console.WriteLine(error);
                        Console.WriteLine();
                    }

                    Console.WriteLine("Please specify the backup version for this VM");
                    Console.Write("\n> ");

                    var choice = Console.ReadLine();

                    if (Int32.TryParse(choice, out ch) && ch >= 1 && ch <= selectedEntityVersions.Count)
                    {
                        break;
                    }

                    error = "Please enter a valid number from the list above.";
                }

                selectedEntityVersion = selectedEntityVersions[ch - 1];
            }

            /// <summary>
            /// A key check value of zero skips the prompt and leaves encryptionKey null. Otherwise
            /// the method loops until a typed key passes the realm's check; an empty entry or a
            /// failed check shows "Invalid encryption key".
            /// </summary>
            public void SelectEncryptionKey()
            {
                if (selectedEntityVersion.Item1.Realm.KeyCheckValue == 0)
                    return;

                string error = null;
                for (; ; )
                {
                    Console.Clear();
                    if (error != null)
                    {
                        Console.WriteLine(error + "\n");
                    }

                    Console.WriteLine("Please provide the master encryption key used to encrypt this VM backup version");
                    Console.Write("\n> ");
                    var key = ReadPassword();

                    Console.Write("\n\nChecking...");

                    if (!String.IsNullOrEmpty(key))
                    {
                        encryptionKey = EncryptionKey.Create(Lannoto.Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm.AES, key, Constants.DedupPwdPepper, 100000);
                        // A key that fails the check is discarded, so the null test below keeps
                        // the loop running.
                        if (!encryptionKey.Check(selectedEntityVersion.Item1.Realm.KeyCheckValue))
                            encryptionKey = null;
                    }

                    if (encryptionKey != null)
                        break;

                    error = "Invalid encryption key";
                }
            }

            /// <summary>
            /// Lists the disk images in the chosen version and accepts a ';'-separated list of
            /// 1-based numbers. Entries that do not parse become 0 and so fail the range test;
            /// empty input splits into one empty entry and is rejected the same way.
            /// </summary>
            public void SelectDisks()
            {
                Console.Clear();
                Console.WriteLine("Scanning for backed up disks");

                try
                {
                    PopulateDisks();
                }
                catch (Exception e)
                {
                    throw new Exception("A problem was encountered while listing restorable virtual disks for the selected version", e);
                }

                string error = null;
                int[] vals;
                for (; ; )
                {
                    Console.Clear();

                    for (int i = 0; i < disks.Count; i++)
                    {
                        var (_, filepath, _, selected, _, _) = disks[i];
                        // The third column is the disk size from the mapping database, padded to
                        // 20 characters.
                        Console.WriteLine($"{i + 1}:".PadRight(5) + $" {(selected ? 'X' : ' ')} - " + disks[i].Item3.ToString().PadRight(20) + $" - {filepath}");
                    }
                    Console.WriteLine();

                    if (error != null)
                    {
                        Console.WriteLine(error);
                        Console.WriteLine();
                    }

                    Console.WriteLine("Please choose a virtual disk to recover. You can select multiple by using a delimiter ';'");
                    Console.Write("\n> ");
                    var choice = Console.ReadLine();
                    // Sorting puts duplicates next to each other for the check below. For example,
                    // "3; 1" becomes [1, 3] and is accepted, while "1;1" becomes [1, 1] and is
                    // rejected.
                    vals = choice.Split(';').Select(x => x.Trim()).Select(x => Int32.TryParse(x, out int val) ? val : 0).Select(x => x).OrderBy(x => x).ToArray();

                    if (vals.Length > 0)
                    {
                        if (!vals.Any(x => x < 1 || x > disks.Count))
                        {
                            // Compares each element with the one before it; a single choice gives
                            // an empty range, so it passes.
                            if (!Enumerable.Range(1, vals.Length - 1)
                                .Select(x => vals[x] == vals[x - 1])
                                .Any(x => x))
                                break;
                        }
                    }

                    error = "Please enter a valid list of numbers from the list above.";
                }

                // The list holds value tuples, so each entry is copied, changed and written back;
                // setting Item4 directly on the indexer result would not compile.
                foreach (var x in vals)
                {
                    var y = disks[x - 1];
                    y.Item4 = true;
                    disks[x - 1] = y;
                }
            }

            /// <summary>
            /// Accepts only a local drive path, normalised the same way as the backup location. A
            /// UNC-shaped input gets its own "not supported" message, and anything else is an
            /// invalid path. A missing target folder is created.
            /// </summary>
            public void SelectOutputFolder()
            {
                string error = null;
                string path;
                for (; ; )
                {
                    Console.Clear();
                    if (error != null)
                    {
                        Console.WriteLine(error);
                        Console.WriteLine();
                    }

                    Console.WriteLine("Please choose where to restore the virtual disk(s) selected on this machine. (Only Local disks are supported)");
                    Console.Write("\n> ");
                    path = Console.ReadLine();

                    path = path.Trim();
                    path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                    int colonIdx = path.IndexOf(Path.VolumeSeparatorChar);

                    if (colonIdx < 0)
                    {
                        if (path.Length < 4 ||
                            !path.StartsWith($"{Path.DirectorySeparatorChar}{Path.DirectorySeparatorChar}") ||
                            path.IndexOf(Path.DirectorySeparatorChar, 2) <= 2)
                        {
                            error = "Invalid path";
                        }
                        else
                        {
                            error = "Network paths are not supported";
                        }
                        continue;
                    }

                    if (colonIdx != 1 || path.Length < 3 || path[2] != Path.DirectorySeparatorChar)
                    {
                        error = "Invalid path";
                    }
                    else
                        break;
                }

                // Drive "E:" and directory "Restore" come from an input such as "E:\Restore"; the
                // combined string form is used for the existence check and for building output
                // paths.
                this.targetBackupLocation = new LocalBackupLocation
                {
                    DeviceId = path.Substring(0, 2),
                    Directory = path.Substring(3)
                };

                if (!FolderOp.Exists(targetBackupLocation.ToString()))
                {
                    FolderOp.Create(targetBackupLocation.ToString());
                }
            }

            /// <summary>
            /// Failed is the value each disk starts with and keeps when its copy does not finish.
            /// Warning means the copy finished but the source stream reported errors.
            /// </summary>
            private enum Result
            {
                Failed,
                Warning,
                Success
            }

            /// <summary>
            /// Opens the repository side that holds the chosen entity (the folder name gets "S" for
            /// non-primary entities) and selects the realm of the chosen version. It then copies
            /// each selected disk in turn. A failure on one disk is logged and leaves that disk
            /// Failed, and the loop goes on to the next disk.
            /// </summary>
            private void PerformRestore()
            {
                Console.Clear();
                Console.WriteLine("Starting restore...");

                RepositoryProvider repo;

                try
                {
                    repo = new RepositoryProvider(backupLocation, this.config, tempFolder.Path, logger, this.brand.BackupFolderName + (selectedEntity.Item1 ? "" : "S"));
                    repo.Open(FileMode.Open);
                    repo.SelectRealm(selectedEntityVersion.Item1.Realm.Id, FileMode.Open);
                }
                catch (Exception e)
                {
                    throw new Exception("A problem was encountered while preparing to start the restore", e);
                }

                var factory = new Factory();
                // PopulateEntities adds only virtual machines, so the chosen identifier is a
                // VirtualMachineIdentifier.
                var vmid = (selectedEntity.Item2 as VirtualMachineIdentifier);

                // The count of selected disks is used for the "n of total" heading; currentFile
                // counts only the selected disks.
                var totalFiles = disks.Where(x => x.Item4).Count();
                var currentFile = 0;
                for (int i = 0; i < disks.Count; i++)
                {
                    var (fileId, file, size, restoreFile, _, _) = disks[i];
                    if (!restoreFile) continue;
                    currentFile++;

                    // Output file names never overwrite existing files; see GetRestorePath.
                    var fullTargetPath = GetRestorePath(file);

                    Console.Clear();
                    Console.WriteLine($"Restoring disk: {currentFile} of {totalFiles}");
                    Console.WriteLine();
                    Console.WriteLine("Restoring file: " + file);
                    Console.WriteLine("Output path:    " + fullTargetPath);
                    Console.WriteLine();
                    // The cursor position below the heading anchors the progress block, so later
                    // updates can overwrite it in place.
                    int cursorX = Console.CursorLeft, cursorY = Console.CursorTop;

                    DiscUtils.Vmdk.DiskImageFile dim = null;

                    try
                    {
                        // The source stream rebuilds the original file contents from the
                        // repository. It uses the version timestamp, the encryption key (null for
                        // unencrypted realms) and the temp mapping database that PopulateDisks
                        // prepared.
                        using (var source = new OnePassStreamV7(factory, logger, Path.GetFileName(file), repo, vmid.CustomerId, vmid.ClusterId, vmid.VmId, selectedEntityVersion.Item2, file, encryptionKey, false, tempMappingPath, 32))
                        using (var dest = GetRestoreStream(fullTargetPath, size, out dim, this.performRawFileRestore))
                        {
                            // The output path is recorded before copying while the result is still
                            // Failed, so an exception during the copy still leaves the path shown
                            // in the summary.
                            disks[i] = (fileId, file, size, true, fullTargetPath, Result.Failed);

                            // Copies in 16 MiB chunks. The last read is shortened to the remaining
                            // byte count, so the loop never asks for more than source.Length in
                            // total.
                            var buf = new byte[16 * 1024 * 1024];
                            long remaining = source.Length;
                            Console.WriteLine($"Progress: {"0.0%",20}\nOffset:   {0,20}\nSize:     {source.Length,20}");
                            var progress = 0;
                            var reportedErrors = false;
                            while (remaining > 0)
                            {
                                var toRead = (int)Math.Min(remaining, buf.Length);
                                var read = source.Read(buf, 0, toRead);
                                // A zero-byte read while bytes remain means the source ended
                                // early. The exception lands in the catch, so the disk stays
                                // Failed.
                                if (read == 0) throw new Exception("Unexpected eof");

                                dest.Write(buf, 0, read);

                                remaining -= read;

                                // Progress is kept in tenths of a percent. With a length of 1000
                                // and 250 bytes remaining, the value is (1 - 0.25) * 1000 = 750
                                // and prints as "75.0%". The line is only redrawn when that value
                                // changes.
                                var newProgress = (int)((1.0 - ((double)remaining / source.Length)) * 1000);
                                if (newProgress != progress)
                                {
                                    progress = newProgress;
                                    Console.SetCursorPosition(cursorX, cursorY);
                                    Console.WriteLine($"Progress: {$"{newProgress / 10}.{newProgress % 10}%",20}");
                                }

                                // The offset line sits one row below the progress line and is
                                // redrawn after every chunk.
                                Console.SetCursorPosition(cursorX, cursorY + 1);
                                Console.WriteLine($"Offset:   {source.Position,20}");

                                if (!reportedErrors && source.ErrorsOccurred)
                                {
                                    reportedErrors = true;
                                    // Row 4 lies below the three-line progress block and the blank
                                    // row after it. The corruption notice is written only once,
                                    // the first time the source reports errors.
                                    Console.SetCursorPosition(cursorX, cursorY + 4);
                                    Console.Write($"Some of the restored data is corrupt");
                                }
                            }

                            // Reaching this line means every byte was copied, so the disk is
                            // either a clean success or a warning if the source reported errors.
                            disks[i] = (fileId, file, size, true, fullTargetPath, source.ErrorsOccurred ? Result.Warning : Result.Success);
                        }
                    }
                    catch (Exception e)
                    {
                        this.logger.Trace(nameof(RestoreSession), $"An error occurred while restoring disk {file}", e);
                    }
                    finally
                    {
                        // The VMDK image object is only set for .vmdk targets. Its content stream
                        // was opened with Ownership.None, so the image is released here
                        // separately, after the using block has closed the stream.
                        dim?.Dispose();
                        Console.WriteLine();
                    }
                }
            }

            /// <summary>
            /// Lists only the disks that were selected, using the same numbers as the selection
            /// list. It then prints an overall verdict from the counts of successes, warnings and
            /// failures.
            /// </summary>
            public void PrintResult()
            {
                Console.Clear();

                var success = 0;
                var warning = 0;
                var failed = 0;

                for (int i = 0; i < disks.Count; i++)
                {
                    var (fileId, file, size, restoreFile, fullPath, result) = disks[i];
                    if (!restoreFile) continue;

                    Console.WriteLine($"{i + 1}:".PadRight(5) + $" {result} - {file} -> {fullPath}");

                    switch (result)
                    {
                        case Result.Failed:
                            failed++;
                            break;
                        case Result.Warning:
                            warning++;
                            break;
                        case Result.Success:
                            success++;
                            break;
                    }
                }

                // Full success requires no warnings and no failures. With at least one success
                // alongside problems, the message reports a partial success instead.
                if (warning == 0 && failed == 0)
                    Console.WriteLine($"\nOperation completed successfully. {success} virtual disks have been restored to {targetBackupLocation.ToString()}");
                else
                {
                    if (success > 0)
                        Console.WriteLine($"\nOperation partially completed successfully. Only {success} virtual disks have been restored to {targetBackupLocation.ToString()}");
                    else
                        Console.WriteLine($"\nOperation was not successful.");

                    if (warning > 0)
                        Console.WriteLine($"\n{warning} disks were restored with some possible corruption.");
                    if (failed > 0)
                        Console.WriteLine($"\n{failed} disks failed to be restored.");
                }

                Console.WriteLine();
            }

            /// <summary>
            /// Returns the target folder plus the source file name, adding a counter suffix when
            /// that name is taken. If "disk.vhdx" exists, it tries "disk-1.vhdx", then
            /// "disk-2.vhdx", and so on, until it finds a free name.
            /// </summary>
            private string GetRestorePath(string path)
            {
                var filename = Path.GetFileName(path);
                var fullPath = Path.Combine(targetBackupLocation.ToString(), filename);

                if (!FileOp.Exists(fullPath))
                    return fullPath;

                var filenameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
                // The extension is taken as everything after the name without its extension, for
                // example ".vhdx" from "disk.vhdx". PopulateDisks lists only names ending in a
                // disk extension, so this is non-empty for listed disks.
                var extensionWithDot = filename.Substring(filenameWithoutExtension.Length);

                if (String.IsNullOrEmpty(extensionWithDot))
                    throw new Exception("invalid file name");

                var counter = 1;

                for (; ; )
                {
                    fullPath = Path.Combine(targetBackupLocation.ToString(), $"{filenameWithoutExtension}-{counter}{extensionWithDot}");
                    if (!FileOp.Exists(fullPath))
                        return fullPath;

                    counter++;
                }
            }

            /// <summary>
            /// Creates the output file in a format chosen by the extension: fixed VHD for
            /// .vhd/.avhd, fixed VHDX for .vhdx/.avhdx, and a DiscUtils VMDK for .vmdk. Only the
            /// VMDK branch sets dim, which the caller must dispose after the returned stream. Any
            /// other extension throws NotSupportedException.
            /// </summary>
            private Stream GetRestoreStream(string targetFilePath, long size, out DiscUtils.Vmdk.DiskImageFile dim, bool raw)
            {
                dim = null;

                if (raw)
                {
                    // In raw mode, CreateNew fails if the file already exists, and the file is
                    // opened unbuffered with write-through.
                    return new FileStream(FileOp.Open(targetFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, FileOp.FileAttrib.NoBuffering | FileOp.FileAttrib.WriteThrough), FileAccess.ReadWrite);
                }

                if (targetFilePath.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase) || targetFilePath.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase))
                {
                    var stream = VhdStream.CreateDisk(targetFilePath, null, VhdStream.DiskType.Vhd, VhdStream.DiskSubType.Fixed, Guid.Empty, size, 0, 512, System.Threading.CancellationToken.None, null);

                    try
                    {
                        // If bringing the new disk online fails, the stream is disposed before
                        // rethrowing, so the file is not left open.
                        stream.Online = true;
                    }
                    catch
                    {
                        stream.Dispose();
                        throw;
                    }

                    return stream;
                }

                if (targetFilePath.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) || targetFilePath.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase))
                {
                    var stream = VhdStream.CreateDisk(targetFilePath, null, VhdStream.DiskType.Vhdx, VhdStream.DiskSubType.Fixed, Guid.Empty, size, 0, 0, CancellationToken.None, null);
                    try
                    {
                        stream.Online = true;
                    }
                    catch
                    {
                        stream.Dispose();
                        throw;
                    }

                    return stream;
                }

                if (targetFilePath.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                {
                    // The returned content stream does not own the image (Ownership.None), which
                    // is why the image is passed back through the out parameter.
                    dim = DiscUtils.Vmdk.DiskImageFile.Initialize(targetFilePath, size, DiskCreateType.VmfsSparse);
                    return dim.OpenContent(null, Ownership.None);
                }

                throw new NotSupportedException();
            }

            /// <summary>
            /// Opens the repository side and realm of the chosen version, then extracts that
            /// version's mapping database into the temp folder. It adds every source file whose
            /// name ends in a supported disk extension to disks, unselected and marked Failed.
            /// </summary>
            private void PopulateDisks()
            {
                var repo = new RepositoryProvider(backupLocation, this.config, tempFolder.Path, logger, this.brand.BackupFolderName + (selectedEntity.Item1 ? "" : "S"));
                repo.Open(FileMode.Open);
                repo.SelectRealm(selectedEntityVersion.Item1.Realm.Id, FileMode.Open);

                var lifetimePath = repo.SelectedRealmPathProvider.GetLifetimeDbPath(selectedEntityVersion.Item1.Id);

                var mapPath = repo.SelectedRealmPathProvider.GetMapDbPath(selectedEntityVersion.Item1.Id, selectedEntityVersion.Item2);
                var mapPathPartial = repo.SelectedRealmPathProvider.GetPartialMapDbPath(selectedEntityVersion.Item1.Id, selectedEntityVersion.Item2);

                var interimPath = repo.SelectedRealmPathProvider.GetInterimDbPath(selectedEntityVersion.Item1.Id, selectedEntityVersion.Item2);
                var interimPathPartial = repo.SelectedRealmPathProvider.GetPartialInterimDbPath(selectedEntityVersion.Item1.Id, selectedEntityVersion.Item2);

                string safeLifetimePath = null;

                tempMappingPath = Path.Combine(tempFolder.Path, "mapping");

                string mappingPath;
                bool decompress = false;

                // Mapping sources are tried in this order: full map, partial map, interim, partial
                // interim. The first one that exists wins, and if none exists the listing fails.
                if (File.Exists(mapPath))
                {
                    mappingPath = mapPath;
                }
                else if (File.Exists(mapPathPartial))
                {
                    decompress = true;
                    mappingPath = mapPathPartial;
                }
                else if (File.Exists(interimPath))
                {
                    mappingPath = interimPath;
                }
                else if (File.Exists(interimPathPartial))
                {
                    decompress = true;
                    mappingPath = interimPathPartial;
                }
                else throw new Exception("could not find mapping file");

                // Only the partial variants need the lifetime database. It is extracted to
                // "lifetime" in the temp folder and handed to MappingDatabase; otherwise that path
                // stays null.
                if (decompress)
                {
                    safeLifetimePath = Path.Combine(tempFolder.Path, "lifetime");
                    ChannelExpress.Decompress(lifetimePath, safeLifetimePath, 1, CompressionAlgorithm.None, null, null, null);
                }

                // The chosen mapping file is always extracted to the temp "mapping" path;
                // PerformRestore reuses that copy through tempMappingPath.
                ChannelExpress.Decompress(mappingPath, tempMappingPath, 1, CompressionAlgorithm.None, null, null, null);

                using (var mappingDb = new MappingDatabase(tempMappingPath, safeLifetimePath, logger))
                {
                    mappingDb.Open(FileMode.Open);
                    var files = mappingDb.GetSourceFiles();

                    foreach (var file in files)
                    {
                        var f = file.Filename;
                        if (f.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                        {
                            disks.Add((file.Id, file.Filename, file.Size, false, String.Empty, Result.Failed));
                        }
                    }
                }
            }

            /// <summary>
            /// Turns a customer id that is empty or equal to "Default" (in any case) into null,
            /// changing the selected identifier object itself. Ids that came from
            /// UnstringifyEntityIdentifier are never null, so the Length check does not meet null
            /// here.
            /// </summary>
            private void UpdateSelectedEntityId()
            {
                if (selectedEntity.Item2 is VirtualMachineIdentifier vm)
                    vm.CustomerId = vm.CustomerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(vm.CustomerId, "Default") ? null : vm.CustomerId;
                else if (selectedEntity.Item2 is PhysicalMachineIdentifier pm)
                    pm.CustomerId = pm.CustomerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(pm.CustomerId, "Default") ? null : pm.CustomerId;
                else
                    throw new NotSupportedException();
            }

            /// <summary>
            /// Collects restorable versions of the chosen entity across every realm on the same
            /// primary or secondary side. The repository is opened lazily and reused, and it is
            /// reopened after a realm fails.
            /// </summary>
            private void PopulateEntityVersions()
            {
                UpdateSelectedEntityId();
                RepositoryProvider repo = null;

                selectedEntityVersions.Clear();
                var realmsContainingEntity = realms.Where(x => x.Primary == selectedEntity.Item1);

                foreach (var realm in realmsContainingEntity)
                {
                    // Realms are enumerable over their entities; the first entity whose identifier
                    // matches the selection, under CompareEntityIdentifiers rules, is the one
                    // recorded with each version.
                    var e = realm.FirstOrDefault(x => CompareEntityIdentifiers(x.Id, selectedEntity.Item2));
                    if (e != null)
                    {
                        try
                        {
                            if (repo == null)
                            {
                                // Clearing the temp folder before opening gives the repository an
                                // empty working area.
                                repo = new RepositoryProvider(backupLocation, this.config, tempFolder.Clear().Path, logger, this.brand.BackupFolderName + (selectedEntity.Item1 ? "" : "S"));
                                repo.Open(FileMode.Open);
                            }

                            repo.SelectRealm(realm.Id, FileMode.Open);

                            var folder = repo.SelectedRealmPathProvider.GetEntityFolder(selectedEntity.Item2);
                            var backupHistoryManager = new BackupHistoryManager(new SqliteProvider(), new PathTimestampProvider(), folder, tempFolder.Path, FileAndFolderNames.BackupDataDbFileName, logger);

                            backupHistoryManager.GetBackupDataForRestore();
                            // Only successful backups that are not flagged as Maintained are kept,
                            // newest first. Their timestamps are marked as UTC so the list and the
                            // restore stream treat them the same way.
                            foreach (var entry in backupHistoryManager.GetLatestHistoryEntries(Int32.MaxValue, BaseResult.Success, false).Where(x => !x.Maintained).OrderByDescending(x => x.VersionTimestamp))
                            {
                                selectedEntityVersions.Add((e, DateTime.SpecifyKind(entry.VersionTimestamp, DateTimeKind.Utc)));
                            }
                        }
                        catch (Exception)
                        {
                            logger.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to scan for restorable versions in realm {realm.Id}");
                            // Resetting repo makes the next realm open a fresh repository instead
                            // of reusing one left in an unknown state.
                            repo = null;
                        }
                    }
                }
            }

            /// <summary>
            /// Verifies that a valid UNC path was entered and creates
            /// a NetworkPath entry that will be available for normal
            /// File/Folder functions.
            /// </summary>
            /// <param name="networkLocation">Network connection settings to verify and save.</param>
            public void VerifyNetworkPath(NetworkBackupLocation networkLocation, bool create, ILogProvider logProvider = null)
            {
                // A blank log provider stands in when none is given, so the calls below can always
                // log.
                if (logProvider == null)
                {
                    logProvider = new BlankLogProvider();
                }
                //check if the uncpath is valid
                networkLocation.UncPath = Paths.BasicPathOps.RemoveSlash(networkLocation.UncPath);
                try
                {
                    // A format problem, or any exception thrown while checking, is reported to the
                    // caller as InvalidDataException.
                    if (!Paths.BasicPathOps.IsNetworkLocation(networkLocation.UncPath) ||
                        networkLocation.UncPath == "" ||
                        networkLocation.UncPath.IndexOfAny(Path.GetInvalidPathChars()) > 0)
                    {
                        throw new InvalidDataException();
                    }
                }
                catch (Exception)
                {
                    throw new InvalidDataException();
                }
                // The path is registered with netPaths first, so that the FolderOp check below
                // goes through the new mapping; the one-second pause comes between the two.
                netPaths.AddOrUpdatePath(networkLocation, logProvider);
                Thread.Sleep(1000);
                // Test if we can get a directory listing from the repo settings.
                try
                {
                    if (!FolderOp.Exists(networkLocation.UncPath))
                    {
                        if (create)
                        {
                            FolderOp.Create(networkLocation.UncPath);
                        }
                        else
                        {
                            // With create false, a folder that cannot be seen ends the check. The
                            // catch below removes the mapping before this exception reaches the
                            // caller.
                            throw new DirectoryNotFoundException();
                        }
                    }
                }
                catch (Exception)
                {

                    // if the we didn't manage to authenticate with the
                    // credentials provided, drop the network connection.
                    try
                    {
                        netPaths.Network_RemovePath(networkLocation.UncPath, logProvider);
                    }
                    catch (Exception)
                    {
                    }

                    // Rethrowing keeps the original exception type, which SelectBackupLocation
                    // uses to choose its error message.
                    throw;
                }
            }

            /// <summary>
            /// Reads realms from two repository folders: the brand's backup folder, marked primary,
            /// and the same name with "S" appended, marked secondary. Each side is tried on its own
            /// and a failure is only logged, so either side can be missing. If both fail, the list
            /// is empty.
            /// </summary>
            private IEnumerable<Realm> ListRealmsInBackupLocation()
            {
                RepositoryProvider repo = null;
                var list = new List<Realm>();

                try
                {
                    repo = new RepositoryProvider(backupLocation, this.config, tempFolder.Clear().Path, logger, this.brand.BackupFolderName);

                    repo.Open(FileMode.Open);
                    list.AddRange(repo.GetAllRealms(RepositoryProvider.BackupPartitionType.Local).Select(x => new Realm(x.RealmId, true, x.KeyCheckValue)));
                }
                catch (Exception e)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "failed to list primary realms", e);
                }

                try
                {
                    repo = new RepositoryProvider(backupLocation, this.config, tempFolder.Clear().Path, logger, this.brand.BackupFolderName + "S");

                    repo.Open(FileMode.Open);
                    list.AddRange(repo.GetAllRealms(RepositoryProvider.BackupPartitionType.Local).Select(x => new Realm(x.RealmId, false, x.KeyCheckValue)));
                }
                catch (Exception e)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "failed to list secondary realms", e);
                }

                return list;
            }

            /// <summary>
            /// Adds every VM entity found in each realm's tracking file to that realm, then
            /// flattens all realms into the entities menu. A repository is reopened whenever the
            /// primary flag changes between realms, or after a realm fails.
            /// </summary>
            private void PopulateEntities()
            {
                RepositoryProvider repo = null;
                var isRepoPrimary = false;

                foreach (var realm in realms)
                {
                    try
                    {
                        if (repo == null || isRepoPrimary != realm.Primary)
                        {
                            repo = new RepositoryProvider(backupLocation, this.config, tempFolder.Clear().Path, logger, this.brand.BackupFolderName + (realm.Primary ? "" : "S"));
                            repo.Open(FileMode.Open);
                            isRepoPrimary = realm.Primary;
                        }

                        repo.SelectRealm(realm.Id, FileMode.Open);
                        var records = repo.TrackingFile.ReadAll();

                        foreach (var record in records.Where(x => x.Category == Categories.Entity).Select(x => ((EntityPayload)x.Payload).Entity))
                        {
                            if (record.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
                            {
                                string vmName = String.Empty;
                                // The display name comes from the one "*.details.dat" file in the
                                // entity folder, without that suffix, so "web01.details.dat" gives
                                // "web01". With none or several such files, the identifier's
                                // string form is used instead.
                                var pathsA = FolderSearch.GetFilePattern(repo.SelectedRealmPathProvider.GetEntityFolder(record), "*.details.dat").ToArray();
                                if (pathsA.Length == 1)
                                {
                                    vmName = Paths.GetFileName(pathsA[0]);
                                    vmName = vmName.Substring(0, vmName.Length - ".details.dat".Length);
                                }
                                else
                                {
                                    vmName = record.ToString();
                                }

                                realm.AddEntity(vmName, record);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, $"failed to list entities in realm {realm.Id}", e);
                        repo = null;
                    }
                }

                // Tuples built from a bool, a string and a name compare by value, so the same VM
                // with the same name in several realms on one side collapses into one entry.
                // OrderBy on !Primary sorts false first, which puts primary entries first while
                // keeping realm order within each side.
                entities = realms.SelectMany(x => x)
                    .Select(x => (x.Realm.Primary, Program.StringifyEntityIdentifier(x.Id), x.Name))
                    .Distinct()
                    .OrderBy(x => !x.Item1)
                    .Select(x => (x.Item1, Program.UnstringifyEntityIdentifier(x.Item2), x.Name))
                    .ToArray();
            }

            /// <summary>
            /// Guards Dispose so that a second call does nothing.
            /// </summary>
            bool closed = false;
            /// <summary>
            /// Removes any network mapping flagged as prepared and then deletes the session temp
            /// folder. Errors while removing mappings are ignored, so the temp folder is still
            /// disposed.
            /// </summary>
            public void Dispose()
            {
                if (closed) return;
                closed = true;

                if (networkPrepared)
                {
                    try
                    {
                        this.netPaths.Network_RemovePath((backupLocation as NetworkBackupLocation).UncPath, logger);
                    }
                    catch { }
                }

                if (targetNetworkPrepared)
                {
                    try
                    {
                        this.netPaths.Network_RemovePath((targetBackupLocation as NetworkBackupLocation).UncPath, logger);
                    }
                    catch { }
                }

                tempFolder?.Dispose();
            }
        }
    }
}
