/*
 * Stores Windows event log records in a SQLite table keyed by a job id, on top of the shared
 * Database base class. The two overrides give the base class the schema version and the single
 * CREATE TABLE statement, and Insert writes one row per record through the base class's PrepareSql
 * helper.
 */
namespace Lannoto.Providers.ControllersV7.Helpers
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.Diagnostics.Eventing.Reader;
    using System.Globalization;

    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Providers.Deduplication.Stores.Databases;

    public class EventsDatabase : Database
    {
        /// <summary>
        /// Round-trip layout with seven fractional digits and the offset (K), applied with the
        /// invariant culture; a UTC value ends in Z, a local one in an offset such as +02:00.
        /// </summary>
        public const string InternalEventTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK";

        public EventsDatabase(string path, ILogProvider logger)
            : base(path, logger)
        {
        }

        public void Insert(string jobId, EventRecord eventRecord)
        {
            // An empty string is rejected along with null, and both are reported as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(jobId))
            {
                throw new ArgumentNullException("jobId");
            }

            if (eventRecord == null)
            {
                throw new ArgumentNullException("eventRecord");
            }

            var sql = "INSERT INTO Event (JobId, EventId, EventTime, EventData) VALUES (@J, @I, @T, @D)";
            // EventTime is written as NULL when the record has no creation time; EventData holds
            // the record's full XML rendering.
            var cmd =
                this.PrepareSql(
                    sql,
                    new SqlParameter("@J", DbType.String, jobId),
                    new SqlParameter("@I", DbType.Int32, eventRecord.Id),
                    new SqlParameter(
                        "@T",
                        DbType.String,
                        !eventRecord.TimeCreated.HasValue ? DBNull.Value : (object)eventRecord.TimeCreated.Value.ToString(InternalEventTimeFormat, CultureInfo.InvariantCulture)),
                    new SqlParameter("@D", DbType.String, eventRecord.ToXml()));

            var insertedRows = cmd.ExecuteNonQuery();

            // Exactly one affected row is expected, and any other count is raised as an exception.
            if (insertedRows != 1)
            {
                throw new InvalidOperationException(string.Format("INSERT affected {0} rows instead of 1", insertedRows));
            }
        }

        protected override uint GetSchemaVersion()
        {
            return 1;
        }

        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            // Id is generated by SQLite, so Insert supplies only the other four columns; the
            // NOCASE collation makes comparisons on JobId ignore ASCII case.
            return new[] { new DatabaseSchemaItem("Event", "Event", DatabaseSchemaItemType.Table, "CREATE TABLE Event (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, JobId TEXT NOT NULL COLLATE NOCASE, EventId INTEGER NOT NULL, EventTime TEXT, EventData TEXT NOT NULL)") };
        }
    }
}
