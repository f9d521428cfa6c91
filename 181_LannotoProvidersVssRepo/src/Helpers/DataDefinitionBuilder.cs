using System;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Providers.VssRepo.Helpers
{
    /// <summary>
    /// Implements IDataDefinitionBuilder to build the config repo.
    /// </summary>
    public class DataDefinitionBuilder : IDataDefinitionBuilder
    {
        /// <summary>
        /// Holds only the factory used to open contexts; each method opens and disposes its own
        /// context per call.
        /// </summary>
        private readonly IDatabase database;
        private readonly ConnectionStringDetails connectionStringDetails;
        private readonly ITraceSource Tracer;
        /// <summary>
        /// Constructor. Initializes with the database connection provider, and connection string to the database.
        /// </summary>
        /// <param name="database"></param>
        /// <param name="connectionStringDetails"></param>
        public DataDefinitionBuilder(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException(nameof(connectionStringDetails));
            Tracer = database.Tracer;
        }

        /// <summary>
        /// Initialize config data repo.
        /// </summary>
        public void CreateConfigData()
        {
            // Runs before any context is opened for writing, so an outdated file is gone and the
            // tables below are created fresh in a new file.
            RecreateDatabaseIfNecessary();

            using (var dbContext = database.GetContext(connectionStringDetails, false))
            {
                // A user version of 0 marks a file with no version set yet; stamping 2 keeps the
                // check in RecreateDatabaseIfNecessary, which deletes at 1 or below, from deleting
                // it on the next start.
                if (dbContext.GetUserVersion() == 0)
                    dbContext.SetUserVersion(2);

                // Each call only creates a missing table, so running this again on an existing
                // database leaves current tables and rows alone.
                dbContext.CreateTableIfNotExists(Schema.SnapshotRequest.TableName, Schema.SnapshotRequest.Fields.ToList());
                dbContext.CreateTableIfNotExists(Schema.Volume.TableName, Schema.Volume.Fields.ToList());
                dbContext.CreateTableIfNotExists(Schema.VirtualMachine.TableName, Schema.VirtualMachine.Fields.ToList());
                dbContext.CreateTableIfNotExists(Schema.Job.TableName, Schema.Job.Fields.ToList());
                // Nothing above is kept unless this commit runs before the context is disposed.
                dbContext.Commit();
            }
        }

        /// <summary>
        /// Callback function to upgrade config DB between versions.
        /// </summary>
        public void UpdateConfigData()
        {
            var dbChanged = false;
            using (var dbContext = database.GetContext(connectionStringDetails, false))
            {
                // Check if the SnapshotRequest table has the UsingCbt column
                var snapshotRequestColumns = dbContext.GetColumnNames(Schema.SnapshotRequest.TableName).ToList();
                // Column names are compared without case, so a column stored with different casing
                // still counts as present and is not added twice.
                if (!snapshotRequestColumns.Any(x => x.Equals(Schema.SnapshotRequest.UsingCbt.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Doesn't exist, lets add the column
                    dbContext.AddColumn(Schema.SnapshotRequest.TableName, Schema.SnapshotRequest.UsingCbt.Name, "INTEGER");
                    // The commit below runs only when a column was added, so an up-to-date
                    // database gets no write.
                    dbChanged = true;
                }

                // Commit if database changed
                if (dbChanged)
                    dbContext.Commit();
            }
        }

        /// <summary>
        /// Checks if the db needs to be recreated and deletes the file if so.
        /// </summary>
        private void RecreateDatabaseIfNecessary()
        {
            try
            {
                if (FileOp.Exists(connectionStringDetails.DataSource))
                {
                    var deleteDb = false;
                    // Opened with the flag set true, unlike the writes elsewhere in this class,
                    // and disposed before the delete below so the file is no longer held open by
                    // this context.
                    using (var dbContext = database.GetContext(connectionStringDetails, true))
                        if (dbContext.GetUserVersion() <= 1)
                        {
                            Tracer.Debug("Old VSS repo detected. Proceeding with deletion.", this);
                            deleteDb = true;
                        }

                    if (deleteDb)
                    {
                        Tracer.Debug("Deleting VSS repo", this);
                        // Deleting the file makes CreateConfigData build every table from the
                        // current Schema in a new file.
                        FileOp.SafeDelete(connectionStringDetails.DataSource, true);
                        Tracer.Debug("VSS repo database", this);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is only logged, so CreateConfigData still goes on with the existing
                // file.
                Tracer.Warn("Could not recreate VSS repo", e, this);
            }
        }
    }
}
