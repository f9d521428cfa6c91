/*
 * Stores and reads storage-size history in two tables: BackupLocation rows identify a location by
 * path and type, and StorageEntry rows record a timestamped size pair tied to a location id. Each
 * method builds one command through the context, so a command created while a writable unit of
 * work is open joins that transaction. Inserting an entry first looks up its location and creates
 * it when absent, so callers never manage location rows themselves. Reading joins the two tables
 * and returns only the newest entry for each group, local and offsite.
 */
namespace Lannoto.PhysicalBackup.Providers.StorageHistory.Repositories
{
    #region Namespaces

    using Lannoto.Common.Database.Builder.Extensions;
    using Lannoto.Common.Database.Contract;
    using Lannoto.Common.Database.Contract.Enums;
    using Lannoto.Common.Database.Contract.Interface;
    using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
    using Lannoto.PhysicalBackup.Providers.StorageHistory.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Lannoto.Contracts.Data.Database;
    using FieldProperty = Lannoto.Contracts.Data.Database.FieldProperty;

    #endregion

    /// <summary>
    ///     Defines the <see cref="Results" />.
    /// </summary>
    public class Results : Repository<IStorageHistoryUow>, IResults
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Results"/> class.
        /// </summary>
        /// <param name="context">The <see cref="IBaseContext{T}"/></param>
        /// <param name="database">The <see cref="IDatabase"/></param>
        /// <param name="repositoryProvider">The <see cref="IRepositoryProvider{T}"/></param>
        public Results(IBaseContext<IStorageHistoryUow> context, IDatabase database, IRepositoryProvider<IStorageHistoryUow> repositoryProvider)
            : base(context, database, repositoryProvider) { }
        #endregion
        #region Interface

        /// <summary>
        ///     Gets the storage location Id for a matching location path and location type.
        /// </summary>
        /// <param name="locationPath">The path used  by the location.</param>
        /// <param name="locationType">The location type.</param>
        /// <returns>The location Id.</returns>
        public Guid GetStorageLocationId(string locationPath, BackupLocationTypeBrief locationType)
        {
            // Stays unchanged when no row matches; InsertStorageEntry treats that unchanged value
            // as "not found" and creates the location.
            Guid locationId = Guid.Empty;

            using (IDbCommand command = this.context.CreateCommand())
            {
                // The builder sets up the command handed to GetCommandBuilder, which is why the
                // command itself is executed directly after BuildCommand.
                IQueryBuilder builder = this.database.GetCommandBuilder(command);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(Schema.BackupLocation.TableName);
                // Path and type must both match, so one path registered under two types gives two
                // separate locations.
                builder.AddWhere(Schema.BackupLocation.Description.Name, Comparison.Equal, locationPath);
                builder.AddWhere(Schema.BackupLocation.Type.Name, Comparison.Equal, locationType);

                builder.BuildCommand();

                using (IDataReader reader = command.ExecuteReader())
                {
                    // Only the first matching row is read and the break stops there, so duplicate
                    // location rows resolve to whichever one the database returns first.
                    while (reader.Read())
                    {
                        locationId = reader.ParseDataRowMember<Guid>(Schema.BackupLocation.LocationId.Name);

                        break;
                    }
                }
            }

            return locationId;
        }

        /// <summary>
        ///     Inserts the storage entry to the database.
        /// </summary>
        /// <param name="timestamp">The timestamp when the storage entry was taken.</param>
        /// <param name="locationPath">The filesystem path of the storage location.</param>
        /// <param name="locationType">The storage location type.</param>
        /// <param name="actualSize">The actual size used on disk.</param>
        /// <param name="originalSize">The total size of the raw data.</param>
        public void InsertStorageEntry(DateTime timestamp, string locationPath, BackupLocationTypeBrief locationType, long actualSize, long originalSize)
        {
            // Reusing an existing location keeps one BackupLocation row per path and type; a new
            // row is inserted only when the lookup found nothing.
            Guid locationId = this.GetStorageLocationId(locationPath, locationType);

            if (locationId == Guid.Empty)
            {
                locationId = this.InsertBackupLocation(locationPath, locationType);
            }

            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder builder = database.GetCommandBuilder(command);
                builder.QueryType = QueryType.Insert;
                builder.SelectFromTable(Schema.StorageEntry.TableName);
                // SelectFromTable names the insert target here as well. The timestamp is stored as
                // the UTC DateTime's ToBinary value, a long that matches the field's Integer type,
                // and PopulateStorageEntry reverses it with FromBinary.
                builder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.StorageEntry.Timestamp, timestamp.ToUniversalTime().ToBinary() },
                    { Schema.StorageEntry.LocationId, locationId },
                    { Schema.StorageEntry.OriginalSize, originalSize },
                    { Schema.StorageEntry.ActualSize, actualSize }
                };
                builder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a Backup Location into database
        /// </summary>
        /// <param name="locationPath"></param>
        /// <param name="locationType"></param>
        public Guid InsertBackupLocation(string locationPath, BackupLocationTypeBrief locationType)
        {
            // The id is generated here rather than by the database, so it can be returned to the
            // caller without a second query.
            Guid locationId = Guid.NewGuid();

            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder builder = database.GetCommandBuilder(command);
                builder.QueryType = QueryType.Insert;
                builder.SelectFromTable(Schema.BackupLocation.TableName);
                // LocationId is written as text because Schema declares it a Text field;
                // GetStorageLocationId parses it back into a Guid.
                builder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.BackupLocation.LocationId, locationId.ToString() },
                    { Schema.BackupLocation.Description, locationPath },
                    { Schema.BackupLocation.Type, locationType }
                };
                builder.BuildCommand();
                command.ExecuteNonQuery();
            }

            return locationId;
        }

        /// <summary>
        ///     Gets the latest storage entry details for local and offsite storage.
        /// </summary>
        public List<PhysicalServerStorageStatisticBrief> GetLatestStorageEntries()
        {
            // Holds at most two entries, local first and then offsite; a group with no stored
            // entry is left out, so an empty database gives an empty list.
            List<PhysicalServerStorageStatisticBrief> storageEntries = new List<PhysicalServerStorageStatisticBrief>();

            PhysicalServerStorageStatisticBrief localStorageEntry = this.GetLatestLocalStorageEntry();

            if (localStorageEntry != null)
            {
                storageEntries.Add(localStorageEntry);
            }

            PhysicalServerStorageStatisticBrief offsiteStorageEntry = this.GetLatestOffsiteStorageEntry();

            if (offsiteStorageEntry != null)
            {
                storageEntries.Add(offsiteStorageEntry);
            }

            return storageEntries;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Gets the latest storage entry for a offsite location
        /// </summary>
        /// <returns>A storage entry.</returns>
        private PhysicalServerStorageStatisticBrief GetLatestOffsiteStorageEntry()
        {
            using (IDbCommand command = this.context.CreateCommand())
            {
                IQueryBuilder builder = this.database.GetCommandBuilder(command);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(Schema.StorageEntry.TableName);
                // Sorting by Timestamp descending with a one-record limit picks the newest entry;
                // the inner join on LocationId supplies the BackupLocation columns that the Type
                // filter and PopulateStorageEntry read, and drops entries with no matching
                // location.
                builder.LimitRecords = 1;
                // Offsite means Cloud-type locations only.
                builder.AddWhere(Schema.BackupLocation.Type.Name, Comparison.Equal, BackupLocationTypeBrief.Cloud);
                builder.AddOrderBy(Schema.StorageEntry.Timestamp.Name, Sorting.Descending, ComparisonMode.Ignore);
                builder.AddJoin(JoinType.Inner, Schema.BackupLocation.TableName, Schema.BackupLocation.LocationId, Comparison.Equal, Schema.StorageEntry.TableName, Schema.StorageEntry.LocationId, ComparisonMode.Ignore);
                builder.BuildCommand();

                using (IDataReader reader = command.ExecuteReader())
                {
                    // The loop returns on its first row; if there is no row, the method falls
                    // through to return null.
                    while (reader.Read())
                    {
                        return this.PopulateStorageEntry(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the latest storage entry for a local location
        /// </summary>
        /// <returns>A storage entry.</returns>
        private PhysicalServerStorageStatisticBrief GetLatestLocalStorageEntry()
        {
            using (IDbCommand command = this.context.CreateCommand())
            {
                IQueryBuilder builder = this.database.GetCommandBuilder(command);
                builder.SelectAllColumns();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(Schema.StorageEntry.TableName);
                builder.LimitRecords = 1;
                // Local covers both Internal and External locations; the first condition carries
                // LogicOperator.Or, which links it to the second.
                builder.AddWhere(Schema.BackupLocation.Type.Name, Comparison.Equal, BackupLocationTypeBrief.Internal, ComparisonMode.Ignore, LogicOperator.Or);
                builder.AddWhere(Schema.BackupLocation.Type.Name, Comparison.Equal, BackupLocationTypeBrief.External);
                builder.AddOrderBy(Schema.StorageEntry.Timestamp.Name, Sorting.Descending, ComparisonMode.Ignore);
                builder.AddJoin(JoinType.Inner, Schema.BackupLocation.TableName, Schema.BackupLocation.LocationId, Comparison.Equal, Schema.StorageEntry.TableName, Schema.StorageEntry.LocationId, ComparisonMode.Ignore);
                builder.BuildCommand();

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return this.PopulateStorageEntry(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        ///     Populates the storage entry brief.
        /// </summary>
        /// <param name="reader">The data reader.</param>
        /// <returns>A storage entry.</returns>
        private PhysicalServerStorageStatisticBrief PopulateStorageEntry(IDataReader reader)
        {
            // FromBinary restores the UTC value written by InsertStorageEntry, so Month and Year
            // are UTC calendar values; for example, an entry taken late on a month's last evening
            // in a zone west of UTC reports the following month.
            DateTime timestamp = DateTime.FromBinary(reader.ParseDataRowMember<long>(Schema.StorageEntry.Timestamp.Name));

            // LocationId is read by its bare name, which both joined tables share; the inner join
            // makes their values equal, so either copy gives the same id.
            return new PhysicalServerStorageStatisticBrief()
            {
                ActualSize = reader.ParseDataRowMember<long>(Schema.StorageEntry.ActualSize.Name),
                LocationDescription = reader.ParseDataRowMember<string>(Schema.BackupLocation.Description.Name),
                LocationId = reader.ParseDataRowMember<Guid>(Schema.BackupLocation.LocationId.Name),
                LocationType = reader.ParseDataRowMember<BackupLocationTypeBrief>(Schema.BackupLocation.Type.Name),
                OriginalSize = reader.ParseDataRowMember<long>(Schema.StorageEntry.OriginalSize.Name),
                Month = timestamp.Month,
                Year = timestamp.Year
            };
        }

        #endregion
    }
}
