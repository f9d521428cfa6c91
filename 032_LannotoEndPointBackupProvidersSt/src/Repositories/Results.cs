/*
 * Records storage history in two tables: backup locations, each keyed by a Guid made here, and
 * storage entries that point to a location. InsertStorageEntry looks up the location by path and
 * type, inserts the location when the lookup gives Guid.Empty, and then writes the entry with its
 * timestamp stored as a UTC binary value. GetLatestStorageEntries runs one query per location type
 * (file system, OpenStack object). Each query joins entries to locations and keeps only the newest
 * row, and PopulateStorageEntry turns that row into a statistic. Every command comes from the
 * shared context, so it joins the transaction that the context assigns.
 */
using Lannoto.Common.Database.Builder.Extensions;
using Lannoto.Common.Database.Contract.Enums;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Providers.StorageHistory.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;

namespace Lannoto.EndPointBackup.Providers.StorageHistory.Repositories
{
    /// <summary>
    /// Repository for the storage history unit of work; it builds its SQL through the builder from
    /// database and runs it on commands created by context, both held by the base class.
    /// </summary>
    public class Results : Lannoto.Common.Database.Contract.Repository<IStorageHistoryUow>, IResults
    {


        public Results(IBaseContext<IStorageHistoryUow> context, IDatabase database, IRepositoryProvider<IStorageHistoryUow> repositoryProvider) : base(context, database, repositoryProvider)
        {
        }

        /// <summary>
        /// Returns the Id of the first location whose description and type both match, or
        /// Guid.Empty when none does; InsertStorageEntry reads Guid.Empty as "not found". No
        /// ordering is added, so if several rows match, the one returned follows the database's row
        /// order.
        /// </summary>
        public Guid GetStorageLocationId(string locationPath, BackupLocationTypeBrief locationType)
        {
            Guid id = Guid.Empty;
            using (var command = context.CreateCommand())
            {
                var queryObj = database.GetCommandBuilder(command);
                queryObj.SelectAllColumns();
                queryObj.QueryType = QueryType.Select;
                queryObj.SelectFromTable(Schema.BackupLocation.TableName);
                queryObj.AddWhere(Schema.BackupLocation.Description.Name, Comparison.Is, locationPath);
                queryObj.AddWhere(Schema.BackupLocation.Type.Name, Comparison.Is, locationType);

                // The builder fills in command only at BuildCommand, so every clause must be added
                // before this call.
                queryObj.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        id = reader.ParseDataRowMember<Guid>(Schema.BackupLocation.LocationId.Name);
                        // Stops after the first row, so any further matches are ignored.
                        break;
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// Get-or-create: the first entry for a given path and type creates the location row, and
        /// later entries for the same pair reuse its Id. The lookup and the insert are separate
        /// statements; when called through a write unit, they share that unit's transaction.
        /// </summary>
        public void InsertStorageEntry(DateTime timestamp, string locationPath, BackupLocationTypeBrief locationType, long actualSize, long originalSize)
        {
            
            Guid locationId = GetStorageLocationId(locationPath, locationType);

            if(locationId == Guid.Empty)
            {
                locationId = InsertBackupLocation(locationPath, locationType);
            }
            using (var command = context.CreateCommand())
            {
                var queryObj = database.GetCommandBuilder(command);
                queryObj.QueryType = QueryType.Insert;
                queryObj.SelectFromTable(Schema.StorageEntry.TableName);
                // The timestamp is stored as the long from ToBinary of its UTC value, and
                // PopulateStorageEntry reverses this with FromBinary; Guids are stored as strings.
                queryObj.Updates = new Dictionary<Lannoto.Contracts.Data.Database.FieldProperty, object>
                {
                    { Schema.StorageEntry.Timestamp, timestamp.ToUniversalTime().ToBinary() },
                    { Schema.StorageEntry.LocationId, locationId.ToString() },
                    { Schema.StorageEntry.OriginalSize, originalSize },
                    { Schema.StorageEntry.ActualSize, actualSize }
                };
                queryObj.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        public Guid InsertBackupLocation(string locationPath, BackupLocationTypeBrief locationType)
        {
            // The Id is made on the client, so it is known before the insert and is returned
            // without reading it back.
            Guid locationId = Guid.NewGuid();
            using (var command = context.CreateCommand())
            {
                var queryObj = database.GetCommandBuilder(command);
                queryObj.QueryType = QueryType.Insert;
                queryObj.SelectFromTable(Schema.BackupLocation.TableName);
                queryObj.Updates = new Dictionary<Lannoto.Contracts.Data.Database.FieldProperty, object>
                {
                    { Schema.BackupLocation.LocationId, locationId.ToString() },
                    { Schema.BackupLocation.Description, locationPath },
                    { Schema.BackupLocation.Type, locationType }
                };
                queryObj.BuildCommand();

                command.ExecuteNonQuery();
            }
            return locationId;
        }

        /// <summary>
        /// Gives at most two entries, the local one first and then the offsite one; a type with no
        /// rows is left out, so an empty database gives an empty list.
        /// </summary>
        public List<EndpointStorageStatisticBrief> GetLatestStorageEntries()
        {
            List<EndpointStorageStatisticBrief> list = new List<EndpointStorageStatisticBrief>();

            EndpointStorageStatisticBrief localStorageEntry = GetLatestLocalStorageEntry();
            if (localStorageEntry != null)
                list.Add(localStorageEntry);

            EndpointStorageStatisticBrief offsiteStorageEntry = GetLatestOffsiteStorageEntry();
            if (offsiteStorageEntry != null)
                list.Add(offsiteStorageEntry);

            return list;

        }


        /// <summary>
        /// Newest entry on an OPENSTACK_OBJECT location. The Type filter is on the location table
        /// and works through the inner join, which also drops entries with no matching location
        /// row. InsertStorageEntry writes every timestamp as a UTC ToBinary value, and these share
        /// the same kind bits, so sorting the longs in descending order puts the newest first.
        /// </summary>
        private EndpointStorageStatisticBrief GetLatestOffsiteStorageEntry()
        {
            
            using (var command = context.CreateCommand())
            {
                var queryObj = database.GetCommandBuilder(command);
                queryObj.SelectAllColumns();
                queryObj.QueryType = QueryType.Select;
                queryObj.SelectFromTable(Schema.StorageEntry.TableName);
                // A limit of 1 with descending order returns only the newest row, and the loop
                // below returns on its first Read.
                queryObj.LimitRecords = 1;
                queryObj.AddWhere(Schema.BackupLocation.Type.Name, Comparison.Is, BackupLocationTypeBrief.OPENSTACK_OBJECT);
                queryObj.AddOrderBy(Schema.StorageEntry.Timestamp.Name, Sorting.Descending);
                queryObj.AddJoin(JoinType.Inner, Schema.BackupLocation.TableName, Schema.BackupLocation.LocationId, Comparison.Is, Schema.StorageEntry.TableName, Schema.StorageEntry.LocationId);
                queryObj.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return PopulateStorageEntry(reader);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same query as the offsite one, filtered to FILE_SYSTEM locations.
        /// </summary>
        private EndpointStorageStatisticBrief GetLatestLocalStorageEntry()
        {
            using (var command = context.CreateCommand())
            {
                var queryObj = database.GetCommandBuilder(command);
                queryObj.SelectAllColumns();
                queryObj.QueryType = QueryType.Select;
                queryObj.SelectFromTable(Schema.StorageEntry.TableName);
                queryObj.LimitRecords = 1;
                queryObj.AddWhere(Schema.BackupLocation.Type.Name, Comparison.Is, BackupLocationTypeBrief.FILE_SYSTEM);
                queryObj.AddOrderBy(Schema.StorageEntry.Timestamp.Name, Sorting.Descending);
                queryObj.AddJoin(JoinType.Inner, Schema.BackupLocation.TableName, Schema.BackupLocation.LocationId, Comparison.Is, Schema.StorageEntry.TableName, Schema.StorageEntry.LocationId);
                queryObj.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return PopulateStorageEntry(reader);

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps one joined row, which holds columns from both tables. FromBinary restores a UTC
        /// value, so Month and Year are in UTC: an entry made at 22:00 on 31 December in a UTC-5
        /// zone is 03:00 on 1 January UTC, which gives Month 1 of the next year.
        /// </summary>
        private EndpointStorageStatisticBrief PopulateStorageEntry(IDataReader reader)
        {
            DateTime dateTime = DateTime.FromBinary(reader.ParseDataRowMember<long>(Schema.StorageEntry.Timestamp.Name));
            var storageEntry = new EndpointStorageStatisticBrief
            {
                ActualSize = reader.ParseDataRowMember<long>(Schema.StorageEntry.ActualSize.Name),
                LocationDescription = reader.ParseDataRowMember<string>(Schema.BackupLocation.Description.Name),
                LocationId = reader.ParseDataRowMember<Guid>(Schema.BackupLocation.LocationId.Name),
                LocationType = reader.ParseDataRowMember<BackupLocationTypeBrief>(Schema.BackupLocation.Type.Name),
                OriginalSize = reader.ParseDataRowMember<long>(Schema.StorageEntry.OriginalSize.Name),
                Month = dateTime.Month,
                Year = dateTime.Year

            };
            return storageEntry;
        }

    }
}
