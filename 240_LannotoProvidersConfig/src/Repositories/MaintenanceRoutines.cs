/*
 * Reads and writes maintenance routine rows in one table through the query builder of the injected
 * IDatabase, and runs each built query on a command from the base repository's Context. Reads go
 * through Map, which turns each data record into a MaintenanceRoutine and converts the schedule
 * days column from a comma-delimited string into a list of DayOfWeek values. Writes build a
 * dictionary of column names to values. The insert version includes Id; the update version leaves
 * it out and matches the row by Id instead. Insert and Update throw coded exceptions when no row
 * is affected, Delete ignores the affected count, and DisablebyJobType returns it as a bool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using ScheduleType = Lannoto.Contracts.Data.Config.ScheduleType;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Provides Data Access for MaintenceRoutines
    /// </summary>
    public class MaintenanceRoutines : Repository<MaintenanceRoutine>, IMaintenanceRoutine
    {
        /// <summary>
        /// Supplies the query builder and value parsing used by every method; the constructor
        /// rejects null so no method can run without it.
        /// </summary>
        private readonly IDatabase database;

        #region Ctor
        /// <summary>
        /// MaintenanceRoutines Constructor
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the passed in Database is Null</exception>
        /// <param name="context">The Database Context associated to this Repository</param>
        /// <param name="database">The Database Provider associated withthis Repository</param>
        /// <param name="repositoryProvider">The Repository Provider</param>
        public MaintenanceRoutines(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // This check runs after the base constructor, which receives context and
            // repositoryProvider without a check in this class.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            this.database = database;
        }
        #endregion

        #region Abstract Methods
        /// <summary>
        /// Maps from the record to the specified MaintenanceRoutine
        /// </summary>
        /// <param name="record">The Data Record to use for mapping</param>
        /// <param name="routine">The entity to map to</param>
        protected override void Map(IDataRecord record, MaintenanceRoutine routine)
        {
            // Each property is read by its column name from the schema helper, so the record must
            // carry every one of these columns; the all-column selects in both Get overloads
            // supply them.
            routine.Id = this.database.ParseDataRowMember<string>(record[global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Id.Name]);
            routine.JobOperationType = this.database.ParseDataRowMember<JobOperationType>(record[global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.JobOperationType.Name], true);
            routine.Start = this.database.ParseDataRowMember<DateTime>(record[global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Start.Name]);
            // MaxDuration is parsed as int? so an entity can hold no duration; the write helpers
            // store that case as a null value.
            routine.MaxDuration = this.database.ParseDataRowMember<int?>(record[global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.MaxDuration.Name]);
            routine.ScheduleType = this.database.ParseDataRowMember<ScheduleType>(record[global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.ScheduleType.Name], true);
            // The stored column is a comma-delimited string; it is parsed as a string first and
            // then split into DayOfWeek values by DataMappingHelper, the reverse of what both
            // write helpers do.
            routine.ScheduleDays = DataMappingHelper.MapCommaDelimitedStringToEnumList<DayOfWeek>(this.database.ParseDataRowMember<string>(record[global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.ScheduleDays.Name]));
            routine.Active = this.database.ParseDataRowMember<bool>(record[global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Active.Name]);
            routine.Settings = this.database.ParseDataRowMember<string>(record[global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Settings.Name]);
        }
        #endregion

        #region Operations

        /// <summary>
        /// Gets all MaintenanceRoutines
        /// </summary>
        /// <returns>List of MaintenanceRoutine</returns>
        public List<MaintenanceRoutine> Get()
        {
            // An empty table gives an empty list, not null.
            List<MaintenanceRoutine> routines = new List<MaintenanceRoutine>();

            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Select;
            query.SelectAllColumns();
            query.SelectFromTable(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.TableName);

            string queryString = query.BuildQuery("Get");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each row gets a new entity, so the list elements never share state.
                        MaintenanceRoutine routine = new MaintenanceRoutine();
                        Map(reader, routine);
                        routines.Add(routine);
                    }
                }
            }

            return routines;
        }

        /// <summary>
        /// Gets all MaintenanceRoutines by JobOperationType
        /// </summary>
        /// <returns>List of MaintenanceRoutine</returns>
        public List<MaintenanceRoutine> Get(JobOperationType jobType)
        {
            List<MaintenanceRoutine> routines = new List<MaintenanceRoutine>();

            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Select;
            query.SelectAllColumns();
            query.SelectFromTable(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.TableName);
            // The enum is compared as its integer value, which matches how the write helpers store
            // JobOperationType; this filter uses the column's FullName, while the other filters in
            // this file use Name.
            query.AddWhere(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.JobOperationType.FullName, Comparison.Equals, (int)jobType);

            string queryString = query.BuildQuery("Get");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        MaintenanceRoutine routine = new MaintenanceRoutine();
                        Map(reader, routine);
                        routines.Add(routine);
                    }
                }
            }

            return routines;
        }
        

        /// <summary>
        /// Helper to Map a MaintenanceRoutine to a Dictionary for Inserting
        /// </summary>
        /// <param name="routine">MaintenanceRoutine</param>
        /// <returns>Dictionary of MaintenanceRoutine properties</returns>
        private Dictionary<string, object> MapMaintenanceRoutineValues(MaintenanceRoutine routine)
        {
            // Id is included here because Insert supplies the key itself; the enum columns are
            // cast to int and the schedule days list is joined into a comma-delimited string.
            var values = new Dictionary<string, object>
                         {
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Id.Name, routine.Id },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.ScheduleDays.Name, DataMappingHelper.MapEnumListToCommaDelimitedString(routine.ScheduleDays) },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.ScheduleType.Name, (int)routine.ScheduleType },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Active.Name, routine.Active },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.JobOperationType.Name, (int)routine.JobOperationType },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Start.Name, routine.Start },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Settings.Name, routine.Settings }
                         };
            // Both branches add the MaxDuration key, so the column always appears in the written
            // values, with null when no duration is set.
            if (routine.MaxDuration.HasValue)
            {
                values.Add(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.MaxDuration.Name, routine.MaxDuration.Value);
            }
            else
            {
                values.Add(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.MaxDuration.Name, null);
            }
            return values;
        }

        /// <summary>
        /// Helper to Map a MaintenanceRoutine to a Dictionary for Updating - Id is not included.
        /// </summary>
        /// <param name="routine">MaintenanceRoutine</param>
        /// <returns>Dictionary of MaintenanceRoutine properties</returns>
        private Dictionary<string, object> MapUpdateMaintenanceRoutineValues(MaintenanceRoutine routine)
        {
            // Holds the same columns as the insert map minus Id, because Update uses Id only in
            // its WHERE clause; adding a column means changing both helpers and Map.
            var values = new Dictionary<string, object>
                         {
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.ScheduleDays.Name, DataMappingHelper.MapEnumListToCommaDelimitedString(routine.ScheduleDays) },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.ScheduleType.Name, (int)routine.ScheduleType },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Active.Name, routine.Active },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.JobOperationType.Name, (int)routine.JobOperationType },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Start.Name, routine.Start },
                             { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Settings.Name, routine.Settings }
                         };
            if (routine.MaxDuration.HasValue)
            {
                values.Add(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.MaxDuration.Name, routine.MaxDuration.Value);
            }
            else
            {
                values.Add(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.MaxDuration.Name, null);
            }
            return values;
        }

        /// <summary>
        /// Insert a MaintenanceRoutine
        /// </summary>
        /// <param name="routine">MaintenanceRoutine to be inserted</param>
        /// <exception cref="Exception">ALTERR_CONFIGREPOS_101: Thrown if the insert did not succeed.</exception>
        public void Insert(MaintenanceRoutine routine)
        {
            // A missing Id is filled with a new GUID string on the passed entity, so the caller
            // can read the generated Id after the call returns.
            if (string.IsNullOrEmpty(routine.Id))
            {
                routine.Id = Guid.NewGuid().ToString();
            }

            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Insert;
            query.SelectFromTable(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.TableName);
            query.Inserts = MapMaintenanceRoutineValues(routine);

            bool success;
            string queryString = query.BuildQuery("Insert");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                // Zero affected rows counts as failure, and the coded exception below is raised
                // after the command is disposed.
                success = command.ExecuteNonQuery() > 0;
            }

            if (!success)
            {
                throw new Exception("ALTERR_CONFIGREPOS_101");
            }
        }

        /// <summary>
        /// Updates a Maintenance Routine
        /// </summary>
        /// <param name="routine">MaintenceRoutine to be updated</param>
        /// <exception cref="Exception">ALTERR_CONFIGREPOS_102: Thrown if the passed in ID is Null or Empty.</exception>
        /// <exception cref="Exception">ALTERR_CONFIGREPOS_101: Thrown if the update did not succeed.</exception>

        public void Update(MaintenanceRoutine routine)
        {
            // An Id is required to target the row; the check runs before any query is built.
            if (string.IsNullOrEmpty(routine.Id))
            {
                throw new Exception("ALTERR_CONFIGREPOS_102");
            }

            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Update;
            query.SelectFromTable(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.TableName);
            query.Updates = MapUpdateMaintenanceRoutineValues(routine);
            query.AddWhere(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Id.Name, Comparison.Equals, routine.Id);

            bool success;
            string queryString = query.BuildQuery("Update");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                // Zero affected rows, as when no row has this Id, is reported with the same 101
                // code that Insert uses.
                success = command.ExecuteNonQuery() > 0;
            }

            if (!success)
            {
                throw new Exception("ALTERR_CONFIGREPOS_101");
            }
        }

        /// <summary>
        /// Deletes a Maintenance Routine
        /// </summary>
        /// <param name="id">Maintenance Routine Id</param>
        public void Delete(string id)
        {
            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Delete;

            query.SelectFromTable(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.TableName);
            query.AddWhere(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Id.Name, Comparison.Equals, id);

            string queryString = query.BuildQuery("Delete");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                // The affected count is discarded, so deleting an id that matches no row finishes
                // without error.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Disables MaitnenceRoutine by JobOperationType
        /// </summary>
        /// <param name="jobType">JobOperationType - AppGroup, Datastore or Archive</param>
        public bool DisablebyJobType(JobOperationType jobType)
        {
            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Update;
            query.SelectFromTable(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.TableName);
            // Only the Active column is written; every other column of the matching rows keeps its
            // value.
            query.Updates = new Dictionary<string, object>
                            {
                                { global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.Active.Name, false }
                            };
            // Matches every routine of the given job type, so several rows can be disabled in one
            // call.
            query.AddWhere(global::Lannoto.Providers.Config.Helpers.Schema.MaintenanceRoutine.JobOperationType.Name, Comparison.Equals, (int)jobType);

            string queryString = query.BuildQuery("DisablebyJobType");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                // Returns true when at least one row was affected and false otherwise, rather than
                // throwing as Update does.
                return command.ExecuteNonQuery() > 0;
            }
        }
        #endregion
    }
}
