using Lannoto.Common.ThinDB;
using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace Lannoto.Providers.Controllers.Helpers
{
    public class EventsDatabase : Database
    {
        /// <summary>
        /// Used to convert the TimeCreated value to a string before saving it in the db.
        /// </summary>
        public const string InternalEventTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK";

        public EventsDatabase(string path)
            : base(path)
        {
        }

        /// <summary>
        /// Inserts an event into the Event table.
        /// </summary>
        /// <param name="jobId">ID of the job this event belongs to.</param>
        /// <param name="eventRecord"><see cref="System.Diagnostics.Eventing.Reader.EventRecord"/></param>
        /// <exception cref="SQLiteException">Any of the errors listed in the SQLite documentation (sqlite.org/rescode.html).</exception>
        /// <exception cref="ArgumentNullException">On null inputs.</exception>
        public void Insert(string jobId, EventRecord eventRecord)
        {
            // An empty job ID is rejected too, with ArgumentNullException.
            if (string.IsNullOrEmpty(jobId))
            {
                throw new ArgumentNullException(nameof(jobId));
            }

            if (eventRecord == null)
            {
                throw new ArgumentNullException(nameof(eventRecord));
            }

            const string sql = "INSERT INTO Event (JobId, EventId, EventTime, EventData) VALUES (@J, @I, @T, @D)";
            SQLiteParameter[] parameters =
            {
                new SqlParameter("@J", DbType.String, jobId),
                new SqlParameter("@I", DbType.Int32, eventRecord.Id),
                new SqlParameter("@T", DbType.String, eventRecord.TimeCreated == null ? DBNull.Value : (object)eventRecord.TimeCreated.Value.ToString(InternalEventTimeFormat, CultureInfo.InvariantCulture)),
                new SqlParameter("@D", DbType.String, eventRecord.ToXml())
            };
            int affectedRows = PrepareSql(sql, parameters).ExecuteNonQuery();

            // A single-row insert that changes anything other than one row is treated as a
            // failure.
            if (affectedRows != 1)
            {
                throw new InvalidOperationException($"INSERT affected {affectedRows} rows instead of 1");
            }
        }

        /// <summary>
        /// Change this together with GetSchemaItems whenever the Event table changes.
        /// </summary>
        protected override uint GetSchemaVersion()
        {
            return 1;
        }

        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            return new DatabaseSchemaItem[]
            {
                new DatabaseSchemaItem("Event", "Event", DatabaseSchemaItemType.Table, "CREATE TABLE Event (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, JobId TEXT NOT NULL COLLATE NOCASE, EventId INTEGER NOT NULL, EventTime TEXT, EventData TEXT NOT NULL)")
            };
        }
    }
}
