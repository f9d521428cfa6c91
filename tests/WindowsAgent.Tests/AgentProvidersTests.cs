/*
 * Tests two agent providers on their own: the backup results database, which gets two versions of
 * a one-disk entry and then has one deleted, and the timestamp helper, which puts a time into a
 * database file name and reads it back. The results test makes a new database file in the temp
 * folder and calls Create before any write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Databases;
using Lannoto.WindowsAgent.Providers.Paths;
using Xunit;

namespace WindowsAgent.Tests
{
    public class AgentProvidersTests
    {
        /// <summary>
        /// Builds a small result entry with one disk, identifier "0" and metadata "md"; only the
        /// version and result change, so per-disk lookups in the test match on that pair.
        /// </summary>
        private static BackupResultEntry Entry(DateTime version, ResultType result) => new BackupResultEntry
        {
            VersionTimestamp = version,
            Result = result,
            MachineName = "m1",
            ECHash = "kcv",
            DiskResults = new List<DiskResult> { new DiskResult { DiskIdentifier = "0", DiskMetadata = "md" } },
            SnapshotDetails = new List<SnapshotDetails>(),
        };

        [Fact]
        public void ResultsDatabaseTracksVersionsPerDiskAndDeletesThem()
        {
            var results = new BackupResultsOperations(Path.Combine(Path.GetTempPath(), "results-" + Guid.NewGuid() + ".db"));
            results.Create();
            var first = new DateTime(2024, 3, 5, 9, 7, 3, DateTimeKind.Utc);
            var second = first.AddDays(1);
            results.WriteResult(Entry(first, ResultType.Success));
            results.WriteResult(Entry(second, ResultType.Success));

            Assert.Equal(new[] { first, second }, results.GetAllVersions());
            Assert.Equal(second, results.GetLatestVersion());
            Assert.Equal(second, results.GetLatestVersion("0", "md"));
            // A disk/metadata pair with no entries gives DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, results.GetLatestVersion("1", "md"));

            results.DeleteVersions(new List<DateTime> { second });
            Assert.Equal(new[] { first }, results.GetAllVersions());
            // The machine name written with the entries can still be read as database metadata
            // after a version is deleted.
            Assert.Equal("m1", results.GetDbMetadata("MachineName"));
        }

        [Fact]
        public void DatabaseFileNamesCarryAndGiveBackTheirTimestamp()
        {
            var stamps = new PathTimeStamps();
            var time = new DateTime(2018, 2, 28, 7, 56, 55);
            string name = stamps.GetDbFileWithTimestamp(time, "my-file");

            // The time is written as year, month, day, hour, minute and second joined by hyphens
            // after the base name, with the .altdb extension, so it keeps whole seconds only.
            Assert.Equal("my-file-2018-02-28-07-56-55.altdb", name);
            Assert.Equal(time, stamps.ExtractTimestamp(name));
            Assert.Equal("my-file", stamps.StripTimestamp(name));
        }
    }
}
