using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Installers.Upgrade;
using Lannoto.Installers.Upgrade.Helpers;
using Lannoto.Providers.PathBuilders;
using Lannoto.Store.Contracts;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tools.Tests
{
    /// <summary>
    /// The product's small programs, each run through its own classes or started as its user
    /// starts it.
    /// </summary>
    public class ToolsTests
    {
        private static string Bin(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        private static Process StartMono(string exe, string workingDirectory)
        {
            var info = new ProcessStartInfo("mono", "\"" + Bin(exe) + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        [Fact]
        public void RemoteDesktopAnswers12InALocalSession()
        {
            using (var process = StartMono("Lannoto.Extensions.RemoteDesktop.exe", Path.GetTempPath()))
            {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(12, process.ExitCode);
                Assert.Equal(string.Empty, process.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void GuestHelperAnswersATestCommsRequestAndQuits()
        {
            var folder = Path.Combine(Path.GetTempPath(), "guesthelper-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                using (var process = StartMono("Lannoto.Extensions.VmwareGuestHelper.exe", folder))
                {
                    var log = Path.Combine(folder, "main.log");
                    SpinWait.SpinUntil(() => File.Exists(log) && ReadShared(log).Contains("Guest agent startup successful"), 30000);

                    File.WriteAllBytes(Path.Combine(folder, "TestComms.request"), new byte[0]);
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "responseavailable")), 30000));
                    Assert.Equal("SUCCESS", File.ReadAllText(Path.Combine(folder, "response")));

                    File.Delete(Path.Combine(folder, "responseavailable"));
                    File.WriteAllBytes(Path.Combine(folder, "Quit.request"), new byte[0]);
                    Assert.True(process.WaitForExit(30000));
                    Assert.Equal("QUIT", File.ReadAllText(Path.Combine(folder, "response")));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ManagerUpgradeReadsTheInstalledProductVersionOfThisBuild()
        {
            // 010 compares the version it is asked for with the installed setup program's
            // ProductVersion, which this build writes.
            var installed = FileVersionInfo.GetVersionInfo(typeof(Lannoto.EndPointBackup.Manager.Upgrade.Upgrade).Assembly.Location).ProductVersion;

            Lannoto.EndPointBackup.Manager.Upgrade.Upgrade.IsVersionOneGreaterOrEqualToVersionTwo("99.0.0", installed, out bool newer);

            Assert.True(newer, installed);
        }

        [Fact]
        public void UpgradeAcceptsOnlyTheDownloadWhoseChecksumMatchesExactly()
        {
            var arguments = new Arguments(new[] { "9.1.2", "0x00", "AB" });
            var url = arguments.GetVersionUrl(out string filename);
            Assert.EndsWith("_9_1_2.exe", url);
            Assert.Equal(Path.GetFileName(new Uri(url).LocalPath), filename);
            Assert.False(new Arguments(new[] { "9.1.2", "0x00" }).MinimumArgumentsProvided());

            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "setup");
                string expected;
                using (var sha1 = SHA1.Create())
                {
                    expected = "0x" + BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
                }
                var downloaded = FileHelper.GenerateChecksum(file);
                Assert.True(Checksums.Match(expected, downloaded));
                Assert.False(Checksums.Match(expected.ToLowerInvariant(), downloaded));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void VddkProcessReadsTheNodeItsCallerPasses()
        {
            var program = Type.GetType("Lannoto.Apps.VddkManagedProcess.Program, Lannoto.Apps.VddkManagedProcess", true);
            var parse = program.GetMethod("InitCommandLine", BindingFlags.NonPublic | BindingFlags.Static);
            // The form in which the VMware provider (099) starts the process.
            var args = new[] { "--endpointidentifier=\"e\"", "--processid=1", "--vddklogfilename=\"v.log\"", "--logfilename=\"p.log\"", "--vddkmajor=8", "--vddkminor=0", "--node=Obs" };
            var result = parse.Invoke(null, new object[] { args });
            var parsed = result.GetType().GetProperty("Item1").GetValue(result);
            var values = result.GetType().GetProperty("Item2").GetValue(result);
            Assert.False((bool)parsed.GetType().GetProperty("HasErrors").GetValue(parsed));
            Assert.Equal(BackupAgentNodes.Obs, (BackupAgentNodes)values.GetType().GetProperty("ServiceNode").GetValue(values));
        }

        [Fact]
        public void OverrideMigratorTurnsLegacyOverridesIntoOptionFiles()
        {
            var brand = new ProductBrandManager("") { CompanyName = "LannotoToolsTests", ProfileFolderName = Guid.NewGuid().ToString("N") };
            var folders = new ProfileFolderProvider(brand);
            var overrides = folders.OverrideFolderParent;
            var options = Path.Combine(folders.ProfileFolderParent, "Options");
            Directory.CreateDirectory(overrides);
            Directory.CreateDirectory(options);
            try
            {
                File.WriteAllText(Path.Combine(overrides, "DedupOverride.txt"), "{\"DedupSelectRealmTimeout\":\"00:10:00\",\"RetentionTime\":\"1.00:00:00\"}");
                File.WriteAllText(Path.Combine(options, "TubeOptions.altj"), "{\"BackupDegreeOfParallelism\":4,\"S3DegreeOfParallelism\":8}");

                var migratorType = Type.GetType("Lannoto.Apps.OverrideMigrator.OverrideMigrator, Lannoto.Apps.OverrideMigrator", true);
                var migrator = Activator.CreateInstance(migratorType, brand);
                migratorType.GetMethod("StartMigrationProcess").Invoke(migrator, null);

                var backup = JObject.Parse(File.ReadAllText(Path.Combine(options, "BackupControllerOptions.altj")));
                Assert.Equal("00:10:00", (string)backup["SelectRealmTimeout"]);
                var retention = JObject.Parse(File.ReadAllText(Path.Combine(options, "RetentionCleanupControllerOptions.altj")));
                Assert.Equal("1.00:00:00", (string)retention["DefaultElapsedTime"]);
                var concurrency = JObject.Parse(File.ReadAllText(Path.Combine(options, "ConcurrencyOptions.altj")));
                Assert.Equal(new[] { "Folder", "S3" }, concurrency["Config"].Select(c => (string)c["Locations"][0]).ToArray());
                Assert.True(File.Exists(Path.Combine(overrides, "DedupOverride.txt.bkp")));
                Assert.True(File.Exists(Path.Combine(options, "TubeOptions.altj")));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(folders.ProfileFolderParent), true);
            }
        }

        [Fact]
        public void OverrideMigratorStillMigratesWhenAnotherLegacyFileIsEmpty()
        {
            var brand = new ProductBrandManager("") { CompanyName = "LannotoToolsTests", ProfileFolderName = Guid.NewGuid().ToString("N") };
            var folders = new ProfileFolderProvider(brand);
            var overrides = folders.OverrideFolderParent;
            var options = Path.Combine(folders.ProfileFolderParent, "Options");
            Directory.CreateDirectory(overrides);
            Directory.CreateDirectory(options);
            try
            {
                File.WriteAllText(Path.Combine(overrides, "DedupOverride.txt"), "{\"DedupSelectRealmTimeout\":\"00:10:00\"}");
                File.WriteAllText(Path.Combine(options, "TubeOptions.altj"), "");

                var migratorType = Type.GetType("Lannoto.Apps.OverrideMigrator.OverrideMigrator, Lannoto.Apps.OverrideMigrator", true);
                migratorType.GetMethod("StartMigrationProcess").Invoke(Activator.CreateInstance(migratorType, brand), null);

                var backup = JObject.Parse(File.ReadAllText(Path.Combine(options, "BackupControllerOptions.altj")));
                Assert.Equal("00:10:00", (string)backup["SelectRealmTimeout"]);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(folders.ProfileFolderParent), true);
            }
        }

        [Fact]
        public void StorageClassesOfACloudLocationKeepTheirMedium()
        {
            Assert.Equal(StorageMedium.S3, BackupLocationType.S3StandardIA.GetStorageMedium());
            Assert.Equal(StorageMedium.Azure, BackupLocationType.AzureArchive.GetStorageMedium());
        }
    }
}
