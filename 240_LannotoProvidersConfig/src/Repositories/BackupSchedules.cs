/*
 * Reads and writes backup schedule rows, and their links to virtual machine subscribers, in the
 * configuration database. Every operation follows the same path: the injected database object
 * supplies a query builder, the built SQL text is run through a command created by the inherited
 * Context, and each result row is turned into a BackupSchedule by Map. Writes go the other way
 * through MapBackupScheduleValues, which stores days and enums as integers that Map parses back
 * with Enum.Parse. Bulk create, update and delete loop over the single-item versions. Subscription
 * queries read the ScheduleSubscriber table, which pairs schedule IDs with virtual machine IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using BackupScheduleSchema = Lannoto.Providers.Config.Helpers.Schema.BackupSchedule;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Includes all the methods that are necessary for Backup Schedules to interact with the configuration database
    /// </summary>
    public class BackupSchedules : Repository<BackupSchedule>, IBackupSchedules, IBackupSchedulesRead
    {
        #region Constructors

        /// <summary>
        /// The context and repository provider go to the base repository, which exposes Context for
        /// creating commands and tracing; only the database argument is checked and stored here.
        /// </summary>
        public BackupSchedules(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // Rejecting a null database at construction means every later query and row parse can
            // use the field without a check.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            this.database = database;
        }

        #endregion

        #region Members

        /// <summary>
        /// Supplies a fresh query builder for each query and converts raw column values through
        /// ParseDataRowMember; commands themselves come from Context, not from this object.
        /// </summary>
        readonly IDatabase database;

        #endregion

        #region Implementation of Repository

        /// <summary>
        /// Maps an <see cref="IDataRecord"/> to a <see cref="BackupSchedule"/>
        /// </summary>
        /// <param name="record">The <see cref="IDataRecord"/> to map</param>
        /// <param name="schedule">The <see cref="BackupSchedule"/> that will be used</param>
        protected override void Map(IDataRecord record, BackupSchedule schedule)
        {
            // Every column is looked up by its schema name rather than its position, so the
            // mapping still works on joined results that carry extra subscriber columns.
            schedule.ID = database.ParseDataRowMember<string>(record[BackupScheduleSchema.BackupScheduleId.Name]);
            // An empty or missing day list leaves PrimaryDays as it was on the passed-in object
            // instead of assigning an empty list.
            if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[BackupScheduleSchema.Days.Name])))
            {
                // Stored text such as "1|3" splits into "1" and "3", and Enum.Parse accepts
                // numeric strings, so these become Monday and Wednesday; day names such as
                // "monday" also parse because the case is ignored. An unknown token makes
                // Enum.Parse throw.
                schedule.PrimaryDays =
                    database.ParseDataRowMember<string>(record[BackupScheduleSchema.Days.Name])
                        .Split('|')
                        .ToList()
                        .Select(e => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), e, true)).ToList();
            }
            if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[BackupScheduleSchema.SecondaryDays.Name])))
            {
                // Uses the same pipe-separated format and parsing rules as the primary days; an
                // empty column leaves SecondaryDays unchanged.
                schedule.SecondaryDays =
                    database.ParseDataRowMember<string>(record[BackupScheduleSchema.SecondaryDays.Name])
                        .Split('|')
                        .ToList()
                        .Select(e => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), e, true)).ToList();
            }
            // Only hours and minutes are stored, so seconds are always zero; hour 22 and minute 45
            // give a TimeSpan of 22:45:00.
            schedule.StartTime = new TimeSpan(database.ParseDataRowMember<int>(record[BackupScheduleSchema.StartHour.Name]), database.ParseDataRowMember<int>(record[BackupScheduleSchema.StartMinute.Name]), 0);
            // The column holds the integer written by MapBackupScheduleValues, and Enum.Parse
            // turns a numeric string back into the matching ScheduleType member.
            schedule.ScheduleType = (ScheduleType)Enum.Parse(typeof(ScheduleType),database.ParseDataRowMember<string>(record[BackupScheduleSchema.ScheduleType.Name]), true);
            // Booleans are stored as integers: 0 maps to false and any other value maps to true.
            schedule.Enabled = Convert.ToBoolean(database.ParseDataRowMember<int>(record[BackupScheduleSchema.Enabled.Name]));
            // The value is read as a nullable int, so a null result reaches Convert.ToBoolean as a
            // null object and yields false.
            schedule.Cmc = Convert.ToBoolean(database.ParseDataRowMember<int?>(record[BackupScheduleSchema.Cmc.Name]));
            schedule.DayOfMonth = Convert.ToInt32(database.ParseDataRowMember<int>(record[BackupScheduleSchema.DayOfMonth.Name]));
            schedule.SecondaryMonthly = Convert.ToBoolean(database.ParseDataRowMember<int>(record[BackupScheduleSchema.SecondaryMonthly.Name]));
            // IsDefault is checked against DBNull before parsing, so rows without this column
            // value load as non-default instead of failing.
            if (record[BackupScheduleSchema.IsDefault.Name] != DBNull.Value)
            {
                schedule.IsDefault = Convert.ToBoolean(database.ParseDataRowMember<int>(record[BackupScheduleSchema.IsDefault.Name]));
            } else
            {
                schedule.IsDefault = false;
            }           
            // The primary and secondary job types are filled in on objects already held by the
            // schedule, so the schedule must provide non-null PrimaryJobType and SecondaryJobType
            // instances before mapping.
            schedule.PrimaryJobType.OperationType = (JobOperationType)Enum.Parse(typeof(JobOperationType), database.ParseDataRowMember<string>(record[BackupScheduleSchema.PrimaryJobOperationType.Name]), true);
            schedule.PrimaryJobType.SubOperationType = (JobSubOperationType)Enum.Parse(typeof(JobSubOperationType), database.ParseDataRowMember<string>(record[BackupScheduleSchema.PrimaryJobSubOperationType.Name]), true);
            schedule.SecondaryJobType.OperationType = (JobOperationType)Enum.Parse(typeof(JobOperationType), database.ParseDataRowMember<string>(record[BackupScheduleSchema.SecondaryJobOperationType.Name]), true);
            schedule.SecondaryJobType.SubOperationType = (JobSubOperationType)Enum.Parse(typeof(JobSubOperationType), database.ParseDataRowMember<string>(record[BackupScheduleSchema.SecondaryJobSubOperationType.Name]), true);
            // When no host type is stored, the schedule falls back to HostType.HyperV; otherwise
            // the stored name or number is parsed with the case ignored.
            schedule.ScheduleHostType = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[BackupScheduleSchema.ScheduleHostType.Name])) ? (HostType)Enum.Parse(typeof(HostType), database.ParseDataRowMember<string>(record[BackupScheduleSchema.ScheduleHostType.Name]), true) : HostType.HyperV;
        }

        #endregion


        #region Implementation of IBackupSchedulesRead

        /// <summary>
        /// Selects information about a specific <see cref="BackupSchedule"/>
        /// </summary>
        /// <param name="scheduleId">The ID of the <see cref="BackupSchedule"/></param>
        /// <returns>A <see cref="BackupSchedule"/> based on the provided ID</returns>
        public BackupSchedule Get(string scheduleId)
        {
            // A single object is created before the query runs, so if no row matches, the caller
            // gets a schedule with no fields loaded from the database (for example, ID is left as
            // the constructor set it) rather than null.
            var schedule = new BackupSchedule();
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(BackupScheduleSchema.TableName);
            // The left join yields one row per subscriber, and every row carries the same schedule
            // columns. Mapping each row onto the same object therefore gives the same result as
            // mapping one row.
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.ScheduleSubscriber.TableName, Schema.ScheduleSubscriber.BackupScheduleFk.Name,
                Comparison.Equals, BackupScheduleSchema.TableName, BackupScheduleSchema.BackupScheduleId.Name,
                ComparisonMode.SqliteDefault);
            // The ID is handed to the query builder as a value, which builds it into the SQL text
            // that is run as a plain command.
            queryBuilder.AddWhere(BackupScheduleSchema.BackupScheduleId.Name, Comparison.Equals, scheduleId,
                ComparisonMode.SqliteDefault, LogicOperator.And);

            var dbQuery = queryBuilder.BuildQuery("Get");

            using (var command = Context.CreateCommand())
            {

                command.CommandText = dbQuery;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Map(reader, schedule);
                    }
                }
            }

            return schedule;
        }

        /// <summary>
        /// Returns a list of all Backup Schedules
        /// </summary>
        /// <param name="enabledOnly">Restricts results to scheduleds that are currently enabled</param>
        /// <returns>A <see cref="IEnumerable{BackupSchedule}"/> containing all Backup Schedules</returns>
        public IEnumerable<BackupSchedule> Get(bool enabledOnly)
        {
            var schedules = new List<BackupSchedule>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(BackupScheduleSchema.TableName);

            // Without the flag, no WHERE clause is added and every schedule row is returned.
            if (enabledOnly)
            {
                // Enabled is stored as an integer, so the filter compares against 1, matching what
                // Map treats as true.
                queryBuilder.AddWhere(BackupScheduleSchema.Enabled.Name, Comparison.Equals, 1, ComparisonMode.SqliteDefault,
                    LogicOperator.And);
            }

            var dbQuery = queryBuilder.BuildQuery("Get");

            using (var command = Context.CreateCommand())
            {

                command.CommandText = dbQuery;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A new object per row keeps each returned schedule independent; reusing
                        // one instance would make every list entry the same object.
                        var schedule = new BackupSchedule();
                        Map(reader, schedule);
                        schedules.Add(schedule);
                    }
                }
            }

            return schedules;
        }

        /// <summary>
        /// Returns a list of Backup Schedules for a given <see cref="JobOperationType"/>
        /// </summary>
        /// <param name="enabledOnly">Restricts results to scheduleds that are currently enabled</param>
        /// <param name="jobOperationType">The <see cref="JobOperationType"/> to filter the schedules by</param>
        /// <returns></returns>
        public IEnumerable<BackupSchedule> Get(bool enabledOnly, JobOperationType jobOperationType)
        {
            var schedules = new List<BackupSchedule>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(BackupScheduleSchema.TableName);

            if (enabledOnly)
            {
                queryBuilder.AddWhere(BackupScheduleSchema.Enabled.Name, Comparison.Equals, 1, ComparisonMode.SqliteDefault,
                    LogicOperator.And);
            }

            // The operation type is compared by its integer value because that is how
            // MapBackupScheduleValues writes it; only the primary job type is filtered, not the
            // secondary one.
            queryBuilder.AddWhere(BackupScheduleSchema.PrimaryJobOperationType.Name, Comparison.Equals, (int)jobOperationType, ComparisonMode.SqliteDefault,
                    LogicOperator.And);

            var dbQuery = queryBuilder.BuildQuery("Get");

            using (var command = Context.CreateCommand())

            {
                command.CommandText = dbQuery;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var schedule = new BackupSchedule();
                        Map(reader, schedule);
                        schedules.Add(schedule);
                    }
                }
            }

            return schedules;
        }

        /// <summary>
        /// Returns a list of <see cref="BackupSchedule"/>s for a given virtual machine
        /// </summary>
        /// <param name="virtualMachineDbId"></param>
        /// <returns></returns>
        public IEnumerable<BackupSchedule> GetVirtualMachineSchedules(string virtualMachineDbId)
        {
            List<BackupSchedule> schedules = new List<BackupSchedule>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            // The query starts from the subscriber table and inner-joins the schedules, so it
            // returns only schedules linked to this machine; a machine with no links gives an
            // empty list.
            queryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);
            queryBuilder.AddJoin(JoinType.InnerJoin, BackupScheduleSchema.TableName, BackupScheduleSchema.BackupScheduleId.Name,
                Comparison.Equals, Schema.ScheduleSubscriber.TableName, Schema.ScheduleSubscriber.BackupScheduleFk.Name,
                ComparisonMode.SqliteDefault);
            // A schedule linked to the machine twice would produce two rows and so two separate
            // objects in the result.
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.VmFk.Name, Comparison.Equals, virtualMachineDbId,
                ComparisonMode.SqliteDefault, LogicOperator.And);

            string dbQuery = queryBuilder.BuildQuery("GetVirtualMachineSchedules");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = dbQuery;

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        BackupSchedule schedule = new BackupSchedule();
                        Map(reader, schedule);
                        schedules.Add(schedule);
                    }
                }
            }

            return schedules;
        }

        /// <summary>
        /// Returns a collection of all virtual machine schedules and their respective <see cref="BackupSchedule"/>'s
        /// </summary>
        /// <returns></returns>
        public Dictionary<BackupSchedule, List<string>> GetBackupScheduleSubscriptions()
        {
            // Get(false) applies no enabled filter, so enabled and disabled schedules are both
            // passed on.
            var enabledOnlySchedules = Get(false);
            return this.GetBackupScheduleSubscriptions(enabledOnlySchedules.ToList());
        }

        /// <summary>
        /// Returns a list with the virtual machines that are subscribers for the specified backup schedule
        /// </summary>
        /// <param name="schedules"></param>
        /// <returns></returns>
        public Dictionary<BackupSchedule, List<string>> GetBackupScheduleSubscriptions(List<BackupSchedule> schedules)
        {
            // Each schedule starts with an empty list, so schedules without subscribers still
            // appear in the result. Passing the same instance twice makes Dictionary.Add throw.
            var output = new Dictionary<BackupSchedule, List<string>>();

            foreach (var schedule in schedules)
            {
                output.Add(schedule, new List<string>());
            }

            var scheduleIDs = new List<string>();
            scheduleIDs.AddRange(schedules.Select(schedule => schedule.ID));

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectColumns(new[] { Schema.ScheduleSubscriber.BackupScheduleFk.Name, Schema.ScheduleSubscriber.VmFk.Name });
            queryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);
            // Each ID is wrapped in single quotes with any embedded quote doubled, and a null ID
            // becomes an empty string; the IDs "a" and "b'c" produce the text 'a','b''c' for the
            // IN clause.
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.BackupScheduleFk.Name, Comparison.In,
                string.Join(",", scheduleIDs.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'").ToArray()), ComparisonMode.SqliteDefault,
                LogicOperator.And);

            string dbQuery = queryBuilder.BuildQuery("GetBackupScheduleSubscriptions");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = dbQuery;

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var out_backupScheduleId = database.ParseDataRowMember<string>(reader[Schema.ScheduleSubscriber.BackupScheduleFk.Name]);
                        var out_virtualMachineId = database.ParseDataRowMember<string>(reader[Schema.ScheduleSubscriber.VmFk.Name]);

                        var dictonaryItem =
                            new KeyValuePair<BackupSchedule, List<string>>(null, null);

                        // The matching key is found by a linear scan that compares IDs as strings,
                        // so the lookup depends on ID values rather than on how BackupSchedule
                        // defines equality.
                        foreach (var pair in output)
                        {
                            if (pair.Key.ID == out_backupScheduleId)
                            {
                                dictonaryItem = pair;
                                break;
                            }
                        }
                        // A subscriber row whose schedule ID matches none of the passed schedules
                        // stops the whole read with an exception, and the partly filled dictionary
                        // is discarded.
                        if (dictonaryItem.Key == null)
                        {
                            throw new Exception("ALTERR_STUB");
                        }
                        // Repeated schedule and machine pairs are added once, so each machine
                        // appears at most once per schedule.
                        if (!output[dictonaryItem.Key].Contains(out_virtualMachineId))
                        {
                            output[dictonaryItem.Key].Add(out_virtualMachineId);
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Checks to see whether a backup schedule is a CMC schedule and also whether there are any subscribers
        /// </summary>
        /// <param name="scheduleId"></param>
        /// <returns></returns>
        public bool IsCmcWithNoSubscriptions(string scheduleId)
        {
            bool returnVal = false;
            // A missing schedule comes back with Cmc left at its default; when that default is
            // false, the method returns false without counting subscribers.
            bool isValidCmc = Get(scheduleId).Cmc;
            if (isValidCmc)
            {
                var queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);
                queryBuilder.AddWhere(Schema.ScheduleSubscriber.BackupScheduleFk.Name, Comparison.Equals, scheduleId,
                    ComparisonMode.SqliteDefault, LogicOperator.And);

                var dbQuery = queryBuilder.BuildQuery("IsCmcWithNoSubscriptions");

                using (var command = Context.CreateCommand())
                {
                    command.CommandText = dbQuery;
                    int CMC_subscriberCount = 0;
                    // The scalar is read as text and parsed; if parsing fails, the count stays 0
                    // and the schedule is reported as having no subscribers.
                    Int32.TryParse(command.ExecuteScalar().ToString(), out CMC_subscriberCount);

                    // The result is true only for a CMC schedule with zero linked subscribers. A
                    // schedule that is not CMC always gives false, whatever its subscriber count.
                    if (CMC_subscriberCount <= 0)
                    {
                        returnVal = true;
                    }
                }
            }
            return returnVal;
        }
        #endregion
        #region Implementation of IBackupSchedules

        /// <summary>
        /// Creates a new <see cref="BackupSchedule"/>
        /// </summary>
        /// <param name="schedule">A <see cref="BackupSchedule"/> that will be created</param>
        /// <returns>A string that represents the unique ID of <see cref="BackupSchedule"/> that was created</returns>
        public string Create(BackupSchedule schedule)
        {
            // A caller-supplied ID is kept; only a null ID is replaced by a new GUID. The ID is
            // written back onto the passed object, so the caller sees it even before the method
            // returns.
            schedule.ID = schedule.ID ?? Guid.NewGuid().ToString();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(BackupScheduleSchema.TableName);
            // The same value map drives both inserts and updates, so a column added there reaches
            // both paths.
            queryBuilder.Inserts = MapBackupScheduleValues(schedule);
            int result;
            var dbQuery = queryBuilder.BuildQuery("Create");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = dbQuery;

                // Success depends on whether the affected-row count, turned to text with the
                // invariant culture, parses back as an integer, not on the count itself; a count
                // of 0 still takes the success path.
                bool success = Int32.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
                if (!success)
                {
                    Context.Tracer.Debug(string.Format("Backup Schedule ID {0} could not be created - Command Failed", schedule.ID), this, "Create");
                    throw new Exception("ALTERR_CONFIGREPOS_026");
                }
            }

            Context.Tracer.Debug(string.Format("Backup Schedule ID {0} has been created", schedule.ID), this, "Create");
            return schedule.ID;
        }

        /// <summary>
        /// Creates new <see cref="BackupSchedule"/>'s
        /// </summary>
        /// <param name="schedules">A list of <see cref="BackupSchedule"/>'s to be created</param>
        /// <returns>A list of strings representing unique ID's of the <see cref="BackupSchedule"/>'s</returns>
        public IEnumerable<string> Create(IEnumerable<BackupSchedule> schedules)
        {
            // ToList runs every insert immediately. An exception on one schedule stops the loop,
            // and schedules before it stay created.
            return schedules.Select(Create).ToList();
        }

        /// <summary>
        /// Updates a <see cref="BackupSchedule"/>
        /// </summary>
        /// <param name="schedule">A <see cref="BackupSchedule"/> object used for the update</param>
        public void Update(BackupSchedule schedule)
        {
            // Subscriber IDs are gathered and traced before the update so the log lists which
            // machines the change touches; the list is not passed on.
            var subscriberIds = new List<string>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);
            queryBuilder.SelectColumns(new string[] { Schema.ScheduleSubscriber.VmFk.Name });
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.BackupScheduleFk.Name, Comparison.Equals, schedule.ID,
                    ComparisonMode.SqliteDefault, LogicOperator.And);
            var dbQuery = queryBuilder.BuildQuery("Update");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = dbQuery;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        subscriberIds.Add(database.ParseDataRowMember<string>(reader[Schema.ScheduleSubscriber.VmFk.Name]));
                        Context.Tracer.Debug(string.Format("Virtual Machine ID: {0} must be updated", subscriberIds.Last()), this, "Update");
                    }
                }
            }

            queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(BackupScheduleSchema.TableName);
            // The full value map is written, including the ID, so every column is overwritten from
            // the passed object; a null day list clears the stored days.
            queryBuilder.Updates = MapBackupScheduleValues(schedule);
            queryBuilder.AddWhere(BackupScheduleSchema.BackupScheduleId.Name, Comparison.Equals, schedule.ID,
                ComparisonMode.SqliteDefault, LogicOperator.And);
            dbQuery = queryBuilder.BuildQuery("Update");

            int result;
            using (var command = Context.CreateCommand())
            {
                command.CommandText = dbQuery;
                // As in Create, any integer affected-row count counts as success and returns
                // early, so an ID that matches no row still reports as updated.
                if (Int32.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result))
                {
                    Context.Tracer.Debug(string.Format("Backup Schedule ID {0} has been updated", schedule.ID), this, "Update");
                    return;
                }
            }

            // This point is reached only when the row count fails to parse; the trace is written
            // before throwing so the failing ID appears in the log.
            Context.Tracer.Debug(string.Format("Backup Schedule ID {0} could not be updated", schedule.ID), this, "Update");
            throw new Exception("ALTERR_CONFIGREPOS_027");
            
        }

        /// <summary>
        /// Updates multiple <see cref="BackupSchedule"/>'s
        /// </summary>
        /// <param name="schedules">A list of <see cref="BackupSchedule"/> object used for the update</param>
        public void Update(IEnumerable<BackupSchedule> schedules)
        {
            // Schedules are updated one at a time in order, and the first failure stops the rest.
            foreach (var schedule in schedules)
            {
                Update(schedule);
            }
        }

        /// <summary>
        /// Deletes a <see cref="BackupSchedule"/>
        /// </summary>
        /// <param name="scheduleId">The ID of the <see cref="BackupSchedule"/> to be deleted</param>
        public void Delete(string scheduleId)
        {
            // The subscriber IDs are read before anything is deleted so they are captured while
            // the links still exist; they are not used later in this method.
            var subscriberIds = new List<string>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);
            queryBuilder.SelectColumns(new[] { Schema.ScheduleSubscriber.VmFk.Name });
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.BackupScheduleFk.Name, Comparison.Equals, scheduleId, ComparisonMode.SqliteDefault, LogicOperator.And);

            var dbQuery = queryBuilder.BuildQuery("Delete");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = dbQuery;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        subscriberIds.Add(database.ParseDataRowMember<string>(reader[Schema.ScheduleSubscriber.VmFk.Name]));
                    }
                }
            }
            
            // The schedule row is removed before its subscriber links. No transaction is opened
            // here, so if the second delete fails, the schedule is already gone and its links
            // remain.
            queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(BackupScheduleSchema.TableName);
            queryBuilder.AddWhere(BackupScheduleSchema.BackupScheduleId.Name, Comparison.Equals, scheduleId, ComparisonMode.SqliteDefault, LogicOperator.And);
            dbQuery = queryBuilder.BuildQuery("Delete");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = dbQuery;
                // The affected-row count is ignored, so deleting an ID that does not exist raises
                // no error.
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug(string.Format("Deleted backup schedule ID: {0} from BackupSchedule table", scheduleId), this, "Delete");

            // Subscriber links are removed by schedule ID, so every machine linked to this
            // schedule loses the link.
            queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.BackupScheduleFk.Name, Comparison.Equals, scheduleId, ComparisonMode.SqliteDefault, LogicOperator.And);
            dbQuery = queryBuilder.BuildQuery("Delete");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = dbQuery;
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug(string.Format("Deleted related schedule subscribers"), this, "Delete");
        }

        /// <summary>
        /// Deletes multiple <see cref="BackupSchedule"/>'s
        /// </summary>
        /// <param name="scheduleIds">A list of <see cref="BackupSchedule"/> ID's to be deleted</param>
        public void Delete(IEnumerable<string> scheduleIds)
        {
            // Each ID is deleted separately with its own queries; a failure partway leaves the
            // earlier IDs deleted.
            foreach (var scheduleId in scheduleIds)
            {
                Delete(scheduleId);
            }
        }
        #endregion

        #region helpers
        /// <summary>
        /// Builds the column-to-value map shared by Create and Update; its formats must stay
        /// readable by Map.
        /// </summary>
        static Dictionary<string, object> MapBackupScheduleValues(BackupSchedule schedule)
        {
            // Days are written as pipe-separated integers, so Monday and Wednesday become "1|3",
            // and null lists become null columns. The start time keeps only its Hours and Minutes
            // components, so any day part or seconds in the TimeSpan are dropped. Enums are stored
            // as integers and booleans are passed as bool for the query builder to write.
            return new Dictionary<string, object> {
                { BackupScheduleSchema.BackupScheduleId.Name, schedule.ID },
                { BackupScheduleSchema.Days.Name, schedule.PrimaryDays != null ? string.Join("|", schedule.PrimaryDays.Select(x => ((int)x).ToString(CultureInfo.InvariantCulture)).ToArray()) : null },
                { BackupScheduleSchema.SecondaryDays.Name, schedule.SecondaryDays != null ? string.Join("|", schedule.SecondaryDays.Select(x => ((int)x).ToString(CultureInfo.InvariantCulture)).ToArray()) : null },
                { BackupScheduleSchema.StartHour.Name, schedule.StartTime.Hours },
                { BackupScheduleSchema.StartMinute.Name, schedule.StartTime.Minutes },
                { BackupScheduleSchema.ScheduleType.Name, (int)schedule.ScheduleType },
                { BackupScheduleSchema.Enabled.Name, schedule.Enabled },
                { BackupScheduleSchema.Cmc.Name, schedule.Cmc },
                { BackupScheduleSchema.IsDefault.Name, schedule.IsDefault },               
                { BackupScheduleSchema.DayOfMonth.Name, schedule.DayOfMonth },
                { BackupScheduleSchema.SecondaryMonthly.Name, schedule.SecondaryMonthly },
                { BackupScheduleSchema.PrimaryJobOperationType.Name, (int)schedule.PrimaryJobType.OperationType },
                { BackupScheduleSchema.PrimaryJobSubOperationType.Name, (int)schedule.PrimaryJobType.SubOperationType },
                { BackupScheduleSchema.SecondaryJobOperationType.Name, (int)schedule.SecondaryJobType.OperationType },
                { BackupScheduleSchema.SecondaryJobSubOperationType.Name, (int)schedule.SecondaryJobType.SubOperationType },
                { BackupScheduleSchema.ScheduleHostType.Name, (int)schedule.ScheduleHostType }
            };
        }
        #endregion

    }
}
