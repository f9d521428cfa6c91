/*
 * Wraps BackupResultsDb for one database path. Each method opens a fresh connection and disposes
 * it before returning, so no connection state is kept between calls and the calls can come in any
 * order. Every method passes true to Open. Lookups by version convert the DateTime into the plain
 * timestamp string from TimeStamps before querying. Query results are materialized with ToList
 * inside the using block, so the returned lists stay readable after the database is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Backup;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Interfaces;

namespace Lannoto.WindowsAgent.Providers.Common.Databases
{
    public class BackupResultsOperations : IBackupResultsOperations
    {
        private readonly string resultsDbPath;

        public BackupResultsOperations(string resultsDbPath)
        {
            this.resultsDbPath = resultsDbPath;
        }
        
        /// <summary>
        /// Opening and closing the database is the whole effect here; any setup comes from
        /// BackupResultsDb.Open.
        /// </summary>
        public void Create()
        {
            using( var db = new BackupResultsDb( this.resultsDbPath ) )
            {
                db.Open( true );
            }
        }

        public List<DateTime> GetAllVersions()
        {
            using (var db = new BackupResultsDb(resultsDbPath))
            {
                db.Open(true);
                return db.GetAllTimeStamps();
            }
        }

        public List<ResultEntry> GetAllResults()
        {
            using (var db = new BackupResultsDb(resultsDbPath))
            {
                db.Open(true);
                return db.GetAllResults().ToList();
            }
        }

        public IList<PhysicalMachineFileEntry> GetAllSuccessfulBackups()
        {
            using (var db = new BackupResultsDb(resultsDbPath))
            {
                db.Open(true);
                return db.GetAllSuccessfulBackups().ToList();
            }
        }

        public List<BackupResultEntry> GetAllBackupResults()
        {
            using (var db = new BackupResultsDb(resultsDbPath))
            {
                db.Open(true);
                return db.GetAllBackupResults().ToList();
            }
        }

        public BackupResultEntry GetResult(DateTime timeStamp)
        {
            using (var db = new BackupResultsDb(resultsDbPath))
            {
                db.Open(true);
                return db.GetResult(TimeStamps.GetPlainTimestampString(timeStamp));
            }
        }

        public DateTime? GetLatestVersion()
        {
            using (var db = new BackupResultsDb(resultsDbPath))
            {
                db.Open(true);
                // Sorting ascending and taking the last element yields the newest timestamp; the
                // count check returns null for an empty database, before Last would throw.
                var versions = db.GetAllTimeStamps();
                if (versions.Count < 1)
                    return null;
                versions.Sort();
                return versions.Last();
            }
        }

        /// <summary>
        /// Returns the newest version only when its backup result lists a disk matching both the
        /// identifier and the metadata; otherwise, and when there are no versions, it returns
        /// DateTime.MinValue. Older versions are not searched: if the disk is in the 10:00 backup
        /// but not the 11:00 one, the result is MinValue.
        /// </summary>
        public DateTime GetLatestVersion(string diskIdentifier, string diskMetadata)
        {
            using (var db = new BackupResultsDb(resultsDbPath))
            {
                db.Open(true);
                var versions = db.GetAllTimeStamps();
                if (versions.Count < 1)
                    return DateTime.MinValue;
                versions.Sort();
                var latest = versions.Last();

                return
                    db.GetResult(TimeStamps.GetPlainTimestampString(latest))
                        .DiskResults.FirstOrDefault(r => r.DiskIdentifier == diskIdentifier && r.DiskMetadata == diskMetadata) == null 
                        ? DateTime.MinValue 
                        : latest;
            }
        }

        /// <summary>
        /// Reads one named metadata property from the database and returns it as a string.
        /// </summary>
        public string GetDbMetadata( string property )
        {
            using ( var db = new BackupResultsDb( this.resultsDbPath ) )
            {
                db.Open( true );
                return db.GetDbMetadata( property );
            }
        }

        /// <summary>
        /// Takes the base entry type, so backup, restore and offsite-copy results all go through
        /// this one writer.
        /// </summary>
        public void WriteResult(PhysicalMachineFileEntry resultEntry)
        {
            using (var db = new BackupResultsDb(resultsDbPath))
            {
                db.Open(true);
                db.WriteResults(resultEntry);
            }
        }

        /// <summary>
        /// All given timestamps go to the database in a single call over one connection.
        /// </summary>
        public void DeleteVersions(List<DateTime> versionsToDelete)
        {
            using (var db = new BackupResultsDb(resultsDbPath))
            {
                db.Open(true);
                db.DeleteVersions(versionsToDelete);
            }
        }

    }
}
