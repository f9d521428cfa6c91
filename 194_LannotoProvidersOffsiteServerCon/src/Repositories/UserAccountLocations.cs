/*
 * Stores and reads the links between user accounts and their primary and replication backup
 * locations, held in one table keyed by user account id. Each method builds its SQL with a query
 * builder from the injected database. It runs that SQL through a command from the shared context.
 * The two reads turn the stored location ids into `BackupLocation` objects by asking the
 * `IBackupLocations` repository, obtained from the repository provider. The write methods trace
 * each outcome through the context's tracer and throw a plain `Exception` when the outcome counts
 * as a failure. An empty or null location id is treated by the reads as "no link".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.OffsiteServer.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Common.Tracing.Sources;
using Schema = Lannoto.Providers.OffsiteServer.Config.Helpers.Schema;

namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    /// <summary>
    /// Rows of this table are read column by column inside each query method rather than through
    /// the base `ToList`.
    /// </summary>
    public class UserAccountLocations : Repository<UserAccountLocation>, IUserAccountLocations
    {
        /// <summary>
        /// Supplies query builders and converts raw column values. Commands themselves come from
        /// the base class's `Context`.
        /// </summary>
        private readonly IDatabase database;

        public UserAccountLocations(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // The base constructor runs first, so a null context or provider is reported before a
            // null database.
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            this.database = database;
        }

        #region IUserAccountLocations Members

        /// <summary>
        /// Scans all link rows for the account and returns the first row whose primary location id
        /// is non-empty and resolves to a location. For example, rows with ids "", "b1" (unknown to
        /// the location repository) and "b2" yield the location for "b2". The method returns null
        /// when no row qualifies.
        /// </summary>
        public BackupLocation GetBackupLocation(string userAccountId)
        {
            // An empty id is rejected with the same `ArgumentNullException` as a null one.
            if (string.IsNullOrEmpty(userAccountId))
            {
                throw new ArgumentNullException(nameof(userAccountId));
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.UserAccountLocations.TableName);
            queryBuilder.AddWhere(Schema.UserAccountLocations.UserAccountId.Name, Comparison.Equals, userAccountId, ComparisonMode.SqliteDefault);
            var sql = queryBuilder.BuildQuery(nameof(GetBackupLocation));

            // The location repository is fetched once. Each of its `Get` calls runs while this
            // reader is still open.
            var backupLocationRepo = RepositoryProvider.GetRepository<IBackupLocations>();
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The raw column value is converted to a string first, so that the
                        // emptiness check below can skip rows with no primary location.
                        var id =
                            database.ParseDataRowMember<string>(
                                reader[Schema.UserAccountLocations.BackupLocationId.Name]);
                        
                        if (!String.IsNullOrEmpty(id))
                        {
                            var result = backupLocationRepo.Get(id);
                            if (result != null)
                            {
                                return result;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan as the single-result overload, but every visited row with a non-empty
        /// replication id also overwrites the out value. For example, row 1 (replication "r1",
        /// primary "") followed by row 2 (replication "", primary "p2") returns p2 with
        /// `replicationBackupLocation` set to r1's location.
        /// </summary>
        public BackupLocation GetBackupLocation(string userAccountId, out BackupLocation replicationBackupLocation)
        {
            // Set first so the out value is null whenever no visited row carries a replication id.
            replicationBackupLocation = null;
            if (string.IsNullOrEmpty(userAccountId))
            {
                throw new ArgumentNullException(nameof(userAccountId));
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.UserAccountLocations.TableName);
            queryBuilder.AddWhere(Schema.UserAccountLocations.UserAccountId.Name, Comparison.Equals, userAccountId, ComparisonMode.SqliteDefault);
            var sql = queryBuilder.BuildQuery(nameof(GetBackupLocation));

            var backupLocationRepo = RepositoryProvider.GetRepository<IBackupLocations>();
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var repId =
                            database.ParseDataRowMember<string>(
                                reader[Schema.UserAccountLocations.ReplicationBackupLocationId.Name]);

                        if (!string.IsNullOrEmpty(repId))
                        {
                            // A `Get` that returns null replaces any location found on an earlier
                            // row.
                            replicationBackupLocation = backupLocationRepo.Get(repId);
                        }
                        
                        var id =
                            database.ParseDataRowMember<string>(
                                reader[Schema.UserAccountLocations.BackupLocationId.Name]);
                        
                        if (!String.IsNullOrEmpty(id))
                        {
                            var result = backupLocationRepo.Get(id);
                            if (result != null)
                            {
                                return result;
                            }
                        }
                    }
                }
            }
            
            // A null result can still come with a non-null replication location, for example when
            // the only row has a replication id and an empty primary id.
            return null;
        }

        /// <summary>
        /// Inserts one link row holding only the account id and the primary location id. Both ids
        /// must be non-empty.
        /// </summary>
        public void LinkBackupLocationToUserAccount(string userAccountId, string backupLocationId)
        {
            if (String.IsNullOrEmpty(userAccountId))
            {
                throw new ArgumentNullException(nameof(userAccountId));
            }
            if (String.IsNullOrEmpty(backupLocationId))
            {
                throw new ArgumentNullException(nameof(backupLocationId));
            }

            var queries = this.database.GetQueryBuilder();
            queries.QueryType = QueryType.Insert;
            queries.SelectFromTable(Schema.UserAccountLocations.TableName);
            // The inserted values are a column-name-to-value map built by the two-column helper.
            queries.Inserts =
                UserAccountLocations.MapUserAccountLocationValues(
                    userAccountId,
                    backupLocationId);
            var sql = queries.BuildQuery(nameof(LinkBackupLocationToUserAccount));
            bool success;
            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = sql;
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out _);
            }
            if (success)
            {
                this.Context.Tracer.Debug("BackupLocation ID: " + backupLocationId + " linked to UserAccount ID: " + userAccountId, this, nameof(LinkBackupLocationToUserAccount));
            }
            else
            {
                this.Context.Tracer.Debug("Failed to link BackupLocation ID: " + backupLocationId + " linked to UserAccount ID: " + userAccountId, this, nameof(LinkBackupLocationToUserAccount));
                // The ids appear only in the debug trace above; the exception message itself names
                // neither id.
                throw new Exception("Failed to link BackupLocation to UserAccount");
            }
        }

        /// <summary>
        /// Inserts one row with account, primary and replication ids. At least one of the two
        /// location ids must be present. For example, ("u1", null, "r1") inserts u1, "" and r1. A
        /// null or empty replication id is passed through as given.
        /// </summary>
        public void LinkBackupLocationToUserAccount(string userAccountId, string backupLocationId, string replicationBackupLocationId)
        {
            if (string.IsNullOrEmpty(userAccountId))
            {
                throw new ArgumentNullException(nameof(userAccountId));
            }

            if (string.IsNullOrEmpty(backupLocationId) && string.IsNullOrEmpty(replicationBackupLocationId))
            {
                // The exception carries a fixed label instead of a parameter name, because neither
                // argument alone is at fault.
                throw new ArgumentNullException($"NULL_Backup_And_Replication_Location_Id");
            }              

            if (string.IsNullOrEmpty(backupLocationId))
            {
                // A missing primary id is stored as an empty string, which both
                // `GetBackupLocation` overloads skip as "no link".
                backupLocationId = string.Empty;
            }
            
            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.UserAccountLocations.TableName);
            queryBuilder.Inserts = MapUserAccountLocationValues(userAccountId, backupLocationId, replicationBackupLocationId);
            var sql = queryBuilder.BuildQuery(nameof(LinkBackupLocationToUserAccount));
            bool success;

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = sql;
                // Here the insert counts as successful only if at least one row was affected.
                success = (cmd.ExecuteNonQuery() > 0);
            }

            if (success)
            {
                this.Context.Tracer.Debug(
                    $"BackupLocation ID: {backupLocationId}, Replication BackupLocation ID: {replicationBackupLocationId} linked to UserAccount ID: {userAccountId}",
                    this, nameof(LinkBackupLocationToUserAccount));
            }
            else
            {
                this.Context.Tracer.Debug(
                    $"Failed to link BackupLocation ID: {backupLocationId}, Replication BackupLocation ID: {replicationBackupLocationId}  linked to UserAccount ID: {userAccountId}",
                    this, nameof(LinkBackupLocationToUserAccount));
                throw new Exception("Failed to link BackupLocation to UserAccount");
            }
        }

        /// <summary>
        /// Maps the account and primary location columns to their values. It serves as the insert
        /// payload for the two-argument link and as the update payload for
        /// `ChangeBackupLocationPriority`.
        /// </summary>
        private static Dictionary<string, object> MapUserAccountLocationValues(string userAccountId, string backupLocationId)
        {
            return new Dictionary<string, object>()
                       {
                           { Schema.UserAccountLocations.UserAccountId.Name, userAccountId },
                           { Schema.UserAccountLocations.BackupLocationId.Name, backupLocationId },
                       };
        }

        /// <summary>
        /// Three-column variant used only by the three-argument link. The replication value goes in
        /// exactly as received, possibly null.
        /// </summary>
        private static Dictionary<string, object> MapUserAccountLocationValues(string userAccountId, string backupLocationId, string replicationLocationId)
        {
            return new Dictionary<string, object>()
            {
                { Schema.UserAccountLocations.UserAccountId.Name, userAccountId },
                { Schema.UserAccountLocations.BackupLocationId.Name, backupLocationId },
                { Schema.UserAccountLocations.ReplicationBackupLocationId.Name, replicationLocationId }
            };
        }

        /// <summary>
        /// Sets the primary location id on every row of the account and leaves the replication
        /// column untouched. The default empty string clears the link in the form the read methods
        /// treat as absent.
        /// </summary>
        public void ChangeBackupLocationFromUserAccount(string userAccountId, string newBackupLocationId = "")
        {
            if (String.IsNullOrEmpty(userAccountId))
            {
                throw new ArgumentNullException(nameof(userAccountId));
            }

            var queries = database.GetQueryBuilder();
            queries.QueryType = QueryType.Update;
            queries.SelectFromTable(Schema.UserAccountLocations.TableName);
            queries.AddWhere(
                Schema.UserAccountLocations.UserAccountId.Name,
                Comparison.Equals,
                userAccountId,
                ComparisonMode.SqliteDefault);
            // Only the primary location column is listed, so the update changes no other column.
            queries.Updates = new Dictionary<string, object>()
                                  {
                                      {
                                          Schema.UserAccountLocations.BackupLocationId.Name,
                                          newBackupLocationId
                                      }
                                  };
            var sql = queries.BuildQuery(nameof(ChangeBackupLocationFromUserAccount));
            bool success;
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = sql;
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out _);
            }
            if (success)
            {
                Context.Tracer.Debug(
                    $"Unlinked BackupLocation from UserAccount ID: {userAccountId}",
                    this, nameof(ChangeBackupLocationFromUserAccount));
            }
            else
            {
                Context.Tracer.Debug($"Failed to unlink BackupLocation from UserAccount ID: {userAccountId}",
                                     this, nameof(ChangeBackupLocationFromUserAccount));
                throw new Exception("Failed to unlink BackupLocation from UserAccount");
            }
        }

        /// <summary>
        /// Sets the replication id on every row of the account. The default here is null rather
        /// than the empty string used for the primary column; the reads skip both alike.
        /// </summary>
        public void ChangeReplicationBackupLocationFromUserAccount(string userAccountId, string newReplicationBackupLocationId = null)
        {
            if (String.IsNullOrEmpty(userAccountId))
            {
                throw new ArgumentNullException(nameof(userAccountId));
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.UserAccountLocations.TableName);
            queryBuilder.AddWhere(
                Schema.UserAccountLocations.UserAccountId.Name,
                Comparison.Equals,
                userAccountId,
                ComparisonMode.SqliteDefault);
            queryBuilder.Updates = new Dictionary<string, object>()
            {
                {
                    Schema.UserAccountLocations.ReplicationBackupLocationId.Name,
                    newReplicationBackupLocationId
                }
            };
            var sql = queryBuilder.BuildQuery(nameof(ChangeReplicationBackupLocationFromUserAccount));
            bool success;
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = sql;
                // An account with no link row matches nothing, so zero rows are affected and the
                // method throws.
                success = (cmd.ExecuteNonQuery() > 0);
            }
            if (success)
            {
                Context.Tracer.Debug(
                    $"Unlinked Replication from UserAccount ID: {userAccountId}",
                    this, nameof(ChangeReplicationBackupLocationFromUserAccount));
            }
            else
            {
                Context.Tracer.Debug($"Failed to unlink Replication from UserAccount ID: {userAccountId}",
                                     this, nameof(ChangeReplicationBackupLocationFromUserAccount));
                throw new Exception("Failed to unlink BackupLocation from UserAccount");
            }
        }

        /// <summary>
        /// Targets only the row that links this account to this location. Both ids must be
        /// non-empty.
        /// </summary>
        public void ChangeBackupLocationPriority(string userAccountId, string backupLocationId, int priority)
        {
            if (String.IsNullOrEmpty(userAccountId))
            {
                throw new ArgumentNullException(nameof(userAccountId));
            }
            if (String.IsNullOrEmpty(backupLocationId))
            {
                throw new ArgumentNullException(nameof(backupLocationId));
            }

            var queries = this.database.GetQueryBuilder();
            queries.QueryType = QueryType.Update;
            queries.SelectFromTable(Schema.UserAccountLocations.TableName);
            queries.Updates = UserAccountLocations.MapUserAccountLocationValues(userAccountId, backupLocationId);
            // The account filter and the location filter are added to the same builder, so the
            // update names both ids.
            queries.AddWhere(
                Schema.UserAccountLocations.UserAccountId.Name,
                Comparison.Equals,
                userAccountId,
                ComparisonMode.SqliteDefault);
            queries.AddWhere(
                Schema.UserAccountLocations.BackupLocationId.Name,
                Comparison.Equals,
                backupLocationId,
                ComparisonMode.SqliteDefault);
            var sql = queries.BuildQuery(nameof(ChangeBackupLocationPriority));
            bool success;
            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = sql;
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out _);
            }
            if (success)
            {
                this.Context.Tracer.Debug($"Changed priority of BackupLocation ID: {backupLocationId} UserAccount ID: {userAccountId} to {priority}", this, nameof(ChangeBackupLocationPriority));
            }
            else
            {
                this.Context.Tracer.Debug($"Failed to change priority of BackupLocation ID: {backupLocationId} UserAccount ID: {userAccountId} to {priority}", this, nameof(ChangeBackupLocationPriority));
                throw new Exception("Failed to change BackupLocation priority");
            }
        }

        /// <summary>
        /// Removes every link row for the account. Its primary and replication links go together,
        /// since they share rows.
        /// </summary>
        public void DeleteBackupLocationsForUserAccount(string userAccountId)
        {
            if (String.IsNullOrEmpty(userAccountId))
            {
                throw new ArgumentNullException(nameof(userAccountId));
            }

            var queries = this.database.GetQueryBuilder();
            queries.QueryType = QueryType.Delete;
            queries.SelectFromTable(Schema.UserAccountLocations.TableName);
            queries.AddWhere(
                Schema.UserAccountLocations.UserAccountId.Name,
                Comparison.Equals,
                userAccountId,
                ComparisonMode.SqliteDefault);
            var sql = queries.BuildQuery(nameof(DeleteBackupLocationsForUserAccount));
            bool success;
            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = sql;
                success = int.TryParse(
                    cmd.ExecuteNonQuery()
                       .ToString(CultureInfo.InvariantCulture),
                    out _);
            }
            if (success)
            {
                this.Context.Tracer.Debug("Deleted BackupLocations for UserAccount ID: " + userAccountId, this, nameof(DeleteBackupLocationsForUserAccount));
            }
            else
            {
                this.Context.Tracer.Debug("Failed to delete BackupLocations for UserAccount ID: " + userAccountId, this, nameof(DeleteBackupLocationsForUserAccount));
                throw new Exception("Failed to delete BackupLocations for UserAccount");
            }
        }

        /// <summary>
        /// Removes link rows whose primary location id matches. A row that refers to this location
        /// only through its replication column does not match this filter.
        /// </summary>
        public void DeleteUserAccountsForBackupLocation(string backupLocationId)
        {
            if (String.IsNullOrEmpty(backupLocationId))
            {
                throw new ArgumentNullException(nameof(backupLocationId));
            }

            var queries = this.database.GetQueryBuilder();
            queries.QueryType = QueryType.Delete;
            queries.SelectFromTable(Schema.UserAccountLocations.TableName);
            queries.AddWhere(
                Schema.UserAccountLocations.BackupLocationId.Name,
                Comparison.Equals,
                backupLocationId,
                ComparisonMode.SqliteDefault);
            var sql = queries.BuildQuery(nameof(DeleteUserAccountsForBackupLocation));
            bool success;
            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = sql;
                success = int.TryParse(
                    cmd.ExecuteNonQuery()
                       .ToString(CultureInfo.InvariantCulture),
                    out _);
            }
            if (success)
            {
                this.Context.Tracer.Debug("Deleted UserAccounts for BackupLocation ID: " + backupLocationId, this, nameof(DeleteUserAccountsForBackupLocation));
            }
            else
            {
                this.Context.Tracer.Debug("Failed to delete UserAccounts for BackupLocation ID: " + backupLocationId, this, nameof(DeleteUserAccountsForBackupLocation));
                throw new Exception("Failed to delete UserAccounts for BackupLocation");
            }
        }

        #endregion
        
        /// <summary>
        /// Rows are read directly in the query methods, so this mapping hook rejects any call with
        /// `NotSupportedException`.
        /// </summary>
        protected override void Map(IDataRecord record, UserAccountLocation entity)
        {
            throw new NotSupportedException();
        }
    }
}
