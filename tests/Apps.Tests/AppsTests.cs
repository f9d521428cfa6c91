/*
 * Exercises several of the program's applications end to end: the error reporter's packaging, the
 * older zip utility, the profile migrator launch, the config backup listing and its
 * encrypt-then-decrypt round trip, and the QA console run as a separate process. Tests that need
 * files work in fresh folders from Temp.NewFolder, and most of those folders stay behind after the
 * run. The config listing test replaces standard input with Console.SetIn. Each test checks
 * results only through files, archives, SQLite counts, returned values or exit codes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Lannoto.Apps.ConfigRestore;
using Lannoto.Apps.ErrorReporter;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Interfaces;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Xunit;

namespace Apps.Tests
{
    internal static class Temp
    {
        public static string NewFolder()
        {
            // The "N" format gives the GUID as 32 hex digits without hyphens, so every call makes
            // a distinct folder under the temp path's AppsTests folder. Parallel tests never share
            // one, and nothing here removes them.
            var path = Path.Combine(Path.GetTempPath(), "AppsTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>The error reporter (232): one report run, the local segment and the user's details merged into one package.</summary>
    public class ErrorReporterTests
    {
        [Fact]
        public void ReportIsPackagedUnderTheEmailWhenNoPackageNameIsGiven()
        {
            using (var context = new ProgramContext(AppTraceManager.Variety.ErrorReporter))
            {
                // The manager is given the open context, which is disposed when the using block
                // ends, so all checks on the segment folder must run inside it.
                var manager = new AppErrorReportManager(context);
                var email = "qa-" + Guid.NewGuid().ToString("N");

                // No package name is passed (the first argument is null) and the exclude list is
                // empty. The test expects the archive to take the email as its name: an email of
                // "qa-" plus 32 hex digits yields that same text plus ".zip".
                manager.GenerateErrorReport(null, new ReportSettings { Excludes = new List<string>() }, new ReportUserDetails { Email = email, Description = "backup failed" });

                var details = manager.ReportCompletedDetails;
                Assert.Equal(ReportStatus.Succeeded, details.Status);
                // Directory holds the full path of the produced archive file, not a folder. The
                // lines below open it as a zip and then delete it.
                Assert.Equal(email + ".zip", Path.GetFileName(details.Directory));
                using (var archive = ZipFile.OpenRead(details.Directory))
                {
                    // The entry names are sorted before comparing, so the order in the archive
                    // does not matter. There must be exactly these two entries: the agent's inner
                    // zip and the user details.
                    Assert.Equal(new[] { "AGENT.zip", "UserDetails.json" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                }
                // Once packaging is done, the local report segment folder must no longer exist.
                Assert.False(Directory.Exists(context.ProfileFolderProvider.ErrorReportFolderSegment));
                // The package stays where the manager wrote it, so the test removes it itself.
                File.Delete(details.Directory);
            }
        }
    }

    /// <summary>The older Hyper-V error reporter (083): the profile's diagnostic folders zipped for support.</summary>
    public class HyperVErrorReporterTests
    {
        [Fact]
        public void ZipHoldsTheProfileLogsWithoutCredentialsAndWithProtectedDataEmptied()
        {
            // The profile sits under a folder named Lannoto. The extracted path checked later
            // starts with that same name, so the zip keeps the root folder's own name as its top
            // level.
            var root = Path.Combine(Temp.NewFolder(), "Lannoto");
            var profile = Path.Combine(root, "LannotoBackupProfile");
            Directory.CreateDirectory(Path.Combine(profile, "Logs"));
            Directory.CreateDirectory(Path.Combine(profile, "BackupData"));
            File.WriteAllText(Path.Combine(profile, "Logs", "Agent.log"), "backup log");
            // This file exists only so the test can check that it is left out of the archive.
            File.WriteAllText(Path.Combine(profile, "Logs", "Credentials.dat"), "secret");
            var configData = Path.Combine(profile, "BackupData", "ConfigData.dat");
            // This creates a one-row ProtectedData table in the profile's ConfigData.dat. Later
            // the packed copy must have 0 rows while this source file keeps 1, so the emptying
            // happens only in what is zipped.
            using (var con = new SQLiteConnection("Data Source=" + configData))
            {
                con.Open();
                new SQLiteCommand("CREATE TABLE ProtectedData (Value TEXT); INSERT INTO ProtectedData VALUES ('key');", con).ExecuteNonQuery();
            }
            // The details file is written through the same serializer the check reads it back
            // with. Its Name survives the zip round trip unchanged.
            Lannoto.ErrorReporter.XMLErrorDetailsFile.Serialize(new Lannoto.ErrorReporter.XMLErrorDetailsFile { Name = "qa" }, Path.Combine(profile, "ErrorReportDetails.xml"));
            var output = Path.Combine(Temp.NewFolder(), "report.zip");

            Lannoto.ErrorReporter.ZipUtil.ZipFiles(root, output, null);

            var extracted = Temp.NewFolder();
            Lannoto.ErrorReporter.ZipUtil.UnZipFiles(output, extracted, null, false);
            var extractedProfile = Path.Combine(extracted, "Lannoto", "LannotoBackupProfile");
            Assert.Equal("backup log", File.ReadAllText(Path.Combine(extractedProfile, "Logs", "Agent.log")));
            Assert.False(File.Exists(Path.Combine(extractedProfile, "Logs", "Credentials.dat")));
            Assert.Equal("qa", Lannoto.ErrorReporter.XMLErrorDetailsFile.Deserialize(Path.Combine(extractedProfile, "ErrorReportDetails.xml")).Name);
            using (var con = new SQLiteConnection("Data Source=" + Path.Combine(extractedProfile, "BackupData", "ConfigData.dat")))
            {
                con.Open();
                // System.Data.SQLite returns COUNT(*) as a long. Assert.Equal compares boxed
                // values here, so the expected value must be 0L; a plain 0 would not match.
                Assert.Equal(0L, new SQLiteCommand("SELECT COUNT(*) FROM ProtectedData", con).ExecuteScalar());
            }
            using (var con = new SQLiteConnection("Data Source=" + configData))
            {
                con.Open();
                // The source database is opened again to show that packing did not touch it.
                Assert.Equal(1L, new SQLiteCommand("SELECT COUNT(*) FROM ProtectedData", con).ExecuteScalar());
            }
        }
    }

    /// <summary>The launch pad (283): the profile migrator it starts is told which profile by number.</summary>
    public class LaunchPadTests
    {
        [Fact]
        public void MigratorsAreStartedWithTheirProfileNumber()
        {
            // The brand manager is given an empty string and the folder provider a null second
            // argument. Only the migrator launch is exercised here.
            var provider = new ProfileMigrationProvider(new ProfileFolderProvider(new ProductBrandManager(""), null), new WindowsServiceProvider());

            // With true as the second argument, the returned value is read as a file path whose
            // text is the launch command. VMB ends in profile number 1 and OBS ends in 2.
            var vmb = provider.LaunchProfileMigratorExe(ProfileMigratorStarter.VMB, true);
            var obs = provider.LaunchProfileMigratorExe(ProfileMigratorStarter.OBS, true);

            // Because the closing quote of the exe path is part of the suffix, the number must
            // come as a separate argument right after the quoted path.
            Assert.EndsWith("Lannoto.Apps.ProfileMigrator.exe\" 1", File.ReadAllText(vmb));
            Assert.EndsWith("Lannoto.Apps.ProfileMigrator.exe\" 2", File.ReadAllText(obs));
        }
    }

    /// <summary>The configuration restore tool (077): the backups it offers are those in the location's ConfigBackup folder, newest last.</summary>
    public class ConfigRestoreTests
    {
        [Fact]
        public void ConfigBackupsOfAFolderLocationAreListedOldestFirst()
        {
            var factory = new ProviderFactory();
            // The location as the user types it at the prompt (the engine's folder layout under it).
            var typed = Path.Combine(Temp.NewFolder(), "Backups");
            // The tool looks for backups in VMB9/ConfigBackup under the typed location, so this
            // layout is created before the prompt reads the root.
            var folder = Path.Combine(typed, "VMB9", "ConfigBackup");
            Directory.CreateDirectory(folder);
            // GetBackupLocation reads the location from the console. One line holding the typed
            // root answers its prompt.
            Console.SetIn(new StringReader(typed + Environment.NewLine));
            // The method is private and static, so it is found with NonPublic | Static and invoked
            // with a null target and no arguments.
            var location = (BackupLocation)typeof(ProviderFactory).Assembly.GetType("Lannoto.Apps.ConfigRestore.Program")
                .GetMethod("GetBackupLocation", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            // The two .bak names are written newest first, yet the expected list is oldest first,
            // so the ordering comes from the provider and not from write order. The year, month,
            // day, hour, minute and second fields of each name become the DateTime. The .txt file
            // must not appear in the list.
            File.WriteAllText(Path.Combine(folder, "VellarelConfigBackup_2026_12_13_09_30_00.bak"), "");
            File.WriteAllText(Path.Combine(folder, "VellarelConfigBackup_2026_11_02_17_05_10.bak"), "");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");

            var versions = ((IProviderFactory)factory).ConfigBackupProvider.GetAvailableConfigBackupVersions(location);

            Assert.Equal(new[] { new DateTime(2026, 11, 2, 17, 5, 10), new DateTime(2026, 12, 13, 9, 30, 0) }, versions);
        }

        [Fact]
        public void TheRestoreDecryptsTheArchiveTheBackupEncrypted()
        {
            var folder = Temp.NewFolder();
            var zip = Path.Combine(folder, "VellarelConfigBackup_2026_12_13_09_30_00.zip");
            // A GUID's 16 bytes serve as content that is distinct on every run.
            var content = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(zip, content);
            var log = new Lannoto.Providers.Logging.LogProvider(Path.Combine(folder, "test.log"));
            Lannoto.Contracts.Interfaces.ConfigBackup.IConfigBackupTaskParams backup = new Lannoto.Providers.Config.Backup.TaskParams.ConfigBackupParameters { ZipFullFile = zip };
            // Run takes the parameters by ref, so each task may replace the object. That is why
            // the restore reads BakFullFileName from the variable after both tasks have run, not
            // from the object created above.
            new Lannoto.Providers.Config.Backup.BackupTasks.EncryptZipFileBackupTask().Run(ref backup, log);
            new Lannoto.Providers.Config.Backup.BackupTasks.RenameZipFileBackupTask().Run(ref backup, log);

            Lannoto.Contracts.Interfaces.ConfigBackup.IConfigBackupTaskParams restore = new Lannoto.Providers.Config.Backup.TaskParams.ConfigRestoreParameters
            {
                BakFullFileToRestore = ((Lannoto.Providers.Config.Backup.TaskParams.ConfigBackupParameters)backup).BakFullFileName
            };
            new Lannoto.Providers.Config.Backup.RestoreTasks.DecryptBackupTask().Run(ref restore, log);

            // The decrypted zip must hold byte for byte the content that was written before
            // encryption.
            Assert.Equal(content, File.ReadAllBytes(((Lannoto.Providers.Config.Backup.TaskParams.ConfigRestoreParameters)restore).DecryptedZipFile));
        }
    }

    /// <summary>The QA console (165): the engine's operations from the command line, exit code 0 or 1 for the test scripts.</summary>
    public class QaConsoleTests
    {
        /// <summary>
        /// This starts the console exe found next to the test assembly, under mono, with its path
        /// quoted so spaces survive. Standard output is read to the end before WaitForExit. Waiting
        /// first could block if the child filled the pipe.
        /// </summary>
        private static (int, string) Run(string arguments)
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(QaConsoleTests).Assembly.Location), "Lannoto.Apps.QA.Console.exe");
            var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = System.Diagnostics.Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void RunStopsWithExitCodeOneWhenNoEngineAnswersOrTheArgumentsAreWrong()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped at
            // once, so nothing listens there and the console's connection attempt fails.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var freePort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var (code, output) = Run("/Operation=9 /HostID=h1 /VmGuid=g1 /AgentAddress=127.0.0.1 /AgentPort=" + freePort);
            Assert.Equal(1, code);
            Assert.Contains("Connecting to Agent...", output);
            // The failure message is the last thing printed. It follows the connecting notice
            // checked above.
            Assert.EndsWith("Cannot connect to Agent", output.TrimEnd());

            (code, output) = Run("/hostid=h1 /Operation=9");
            Assert.Equal(1, code);
            Assert.Equal("Invalid Argument /hostid", output.Trim());

            (code, output) = Run("/HostID=h1");
            Assert.Equal(1, code);
            Assert.Equal("No Operation Specified", output.Trim());
        }
    }
}
