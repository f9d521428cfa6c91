using System;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.ThinDB;
using Xunit;

namespace Common.Tests
{
    public class ThinDbTests
    {
        public sealed class SettingsDb : Database
        {
            public SettingsDb(string path) : base(path)
            {
            }

            protected override DatabaseSchemaItem[] GetSchemaItems() => new DatabaseSchemaItem[0];

            protected override uint GetSchemaVersion() => 1;
        }

        private static string NewPath() => Path.Combine(Path.GetTempPath(), "thindb-" + Guid.NewGuid() + ".db");

        [Fact]
        public void StoresAValueAndReadsItBackAfterReopening()
        {
            string path = NewPath();
            using (var db = new SettingsDb(path))
            {
                db.Open(FileMode.CreateNew);
                db["retention"] = "30 days";
            }

            using (var db = new SettingsDb(path))
            {
                db.Open(FileMode.Open);
                Assert.Equal("30 days", db["retention"]);
                Assert.Null(db["missing"]);
                db.KvpDelete("retention");
                Assert.Null(db["retention"]);
            }
        }

        [Fact]
        public void ReservedKeysAndMissingFilesAreRefused()
        {
            using (var db = new SettingsDb(NewPath()))
            {
                Assert.Throws<DatabaseException>(() => db.Open(FileMode.Open));
            }

            using (var db = new SettingsDb(NewPath()))
            {
                db.Open(FileMode.CreateNew);
                Assert.Throws<DatabaseException>(() => db[Database.SchemaVersionKey] = "2");
            }
        }

        [Fact]
        public void ManagerRunsCallsOnItsWorkerThread()
        {
            var manager = new DbManager<SettingsDb>();
            var deadline = new Deadline(TimeSpan.FromSeconds(20));
            manager.Start("settings", NewPath(), 4, db => { db.Open(FileMode.OpenOrCreate); db["a"] = "x"; }, deadline);
            Assert.Equal("x", manager.InvokeAndWait(db => db["a"], deadline));
            manager.Stop(deadline);
        }

        [Fact]
        public void CreatesADatabaseGivenOnlyAFileName()
        {
            string name = "thindb-" + Guid.NewGuid() + ".db";
            try
            {
                using (var db = new SettingsDb(name))
                {
                    db.Open(FileMode.CreateNew);
                    db["retention"] = "30 days";
                    Assert.Equal("30 days", db["retention"]);
                }
            }
            finally
            {
                File.Delete(name);
            }
        }
    }
}
