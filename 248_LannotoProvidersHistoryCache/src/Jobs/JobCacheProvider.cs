/*
 * Jobs are stored as JSON rows in one table and read back from it. Every statement opens its own
 * context from the same database and connection details: Write runs one parameterized statement
 * and commits it, and Select filters on one parameter and deserializes RawJob in rowid order. The
 * constructor creates the table, so it has to succeed before any other call can work.
 * UpdateSubOperationType and UpsertJobAsSkipped are a read or delete followed by a write, each in
 * its own context, so another caller can act between the two steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Newtonsoft.Json;

namespace Lannoto.Providers.History.Cache.Jobs
{
    /// <summary>
    /// The backup agent's job history cache: each job is one row of Schema.ArchivedJob, keyed by
    /// the job's id (which is also the archived job id it hands back), with its result and the whole
    /// job as JSON. A job whose result is still Unknown is in progress: CountAll and Get leave it
    /// out until it ends, GetInProgress returns only those.
    /// </summary>
    public class JobCacheProvider : IJobCache
    {
        /// <summary>
        /// TypeNameHandling.Auto writes the runtime type into the JSON wherever it differs from the
        /// declared one. Derived operation parameters therefore come back as their own type, which
        /// the BackupParameters check in UpsertJobAsSkipped depends on.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        private readonly IDatabase database;
        private readonly ConnectionStringDetails connectionStringDetails;

        public JobCacheProvider(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException(nameof(connectionStringDetails));

            // The table is created and committed here, before any read or write can reach it.
            using (var context = this.database.GetContext(this.connectionStringDetails))
            {
                context.CreateTableIfNotExists(Schema.ArchivedJob.TableName, Schema.ArchivedJob.Fields);
                context.Commit();
            }
        }

        public int CountAll()
        {
            // Every finished job is loaded and deserialized just to be counted, so the cost grows
            // with the size of the table.
            return Select($"{Schema.ArchivedJob.JobResult.Name} <> ?", (int)BaseResult.Unknown).Count;
        }

        public string Insert(Job job)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            // A job without an OperationResult is stored as Unknown, which makes it count as in
            // progress.
            Write($"INSERT INTO {Schema.ArchivedJob.TableName} ({Schema.ArchivedJob.JobId.Name}, {Schema.ArchivedJob.JobResult.Name}, {Schema.ArchivedJob.RawJob.Name}) VALUES (?, ?, ?)",
                job.ID, (int)(job.OperationResult?.JobResult ?? BaseResult.Unknown), JsonConvert.SerializeObject(job, JsonSettings));
            return job.ID;
        }

        public string Update(Job job)
        {
            // Rows are matched on the job id. A job that was never inserted changes no row, but
            // its id is still returned.
            Write($"UPDATE {Schema.ArchivedJob.TableName} SET {Schema.ArchivedJob.JobResult.Name} = ?, {Schema.ArchivedJob.RawJob.Name} = ? WHERE {Schema.ArchivedJob.JobId.Name} = ?",
                (int)(job.OperationResult?.JobResult ?? BaseResult.Unknown), JsonConvert.SerializeObject(job, JsonSettings), job.ID);
            return job.ID;
        }

        public void UpdateSubOperationType(string ArchivedJobId, JobSubOperationType subOperationType)
        {
            // This lookup does not filter on the result, so an in-progress job is found as well.
            var job = Get(ArchivedJobId);
            if (job == null)
            {
                return;
            }

            job.JobType.SubOperationType = subOperationType;
            Update(job);
        }

        /// <summary>
        /// A skip only replaces an Unknown or Skipped result; a job ends with its start and end
        /// times set (a backup starts at its version time).
        /// </summary>
        public string UpsertJobAsSkipped(Job job, BaseResult result)
        {
            if (job.OperationResult == null)
            {
                job.OperationResult = new BaseOperationResult();
            }

            // An Unknown or Skipped result takes the new result; any other result is kept. For
            // example, Failed stays Failed.
            if (job.OperationResult.JobResult == BaseResult.Unknown || job.OperationResult.JobResult == BaseResult.Skipped)
            {
                job.OperationResult.JobResult = result;
            }

            if (!job.OperationResult.TimeStarted.HasValue)
            {
                // A VersionTime of DateTime.MinValue counts as unset, and the current time is used
                // instead.
                job.OperationResult.TimeStarted = job.OperationParameters is BackupParameters backupParameters && backupParameters.VersionTime > DateTime.MinValue
                    ? backupParameters.VersionTime
                    : DateTime.Now;
            }

            if (!job.OperationResult.TimeEnded.HasValue)
            {
                job.OperationResult.TimeEnded = DateTime.Now;
            }

            // Deleting first lets the insert both add a job that was not cached and replace one
            // that was. The new row takes a fresh place in the rowid order that Select sorts by.
            DeleteByJobId(job.ID);
            return Insert(job);
        }

        public List<Job> Get(int? limit = null)
        {
            var jobs = Select($"{Schema.ArchivedJob.JobResult.Name} <> ?", (int)BaseResult.Unknown);
            // The limit keeps the lowest rowids. All finished jobs are loaded before Take cuts the
            // list.
            return limit.HasValue ? jobs.Take(limit.Value).ToList() : jobs;
        }

        public Job Get(string archivedJobId)
        {
            return Select($"{Schema.ArchivedJob.JobId.Name} = ?", archivedJobId).FirstOrDefault();
        }

        public List<Job> GetInProgress()
        {
            return Select($"{Schema.ArchivedJob.JobResult.Name} = ?", (int)BaseResult.Unknown);
        }

        public void DeleteByJobId(string jobId)
        {
            Write($"DELETE FROM {Schema.ArchivedJob.TableName} WHERE {Schema.ArchivedJob.JobId.Name} = ?", jobId);
        }

        public void DeleteByJobId(List<string> jobIds)
        {
            // Each id is deleted and committed on its own. If one fails, the ids before it stay
            // deleted.
            foreach (var jobId in jobIds)
            {
                DeleteByJobId(jobId);
            }
        }

        private void Write(string sql, params object[] values)
        {
            using (var context = this.database.GetContext(this.connectionStringDetails))
            {
                context.ExecuteParameterizedNonQuery(sql, values);
                context.Commit();
            }
        }

        private List<Job> Select(string where, object value)
        {
            var jobs = new List<Job>();
            using (var context = this.database.GetContext(this.connectionStringDetails, true))
            using (var command = context.CreateCommand())
            {
                // The where text is put into the SQL as given. Only the single value is passed as
                // a parameter, so where must contain exactly one placeholder.
                command.CommandText = $"SELECT {Schema.ArchivedJob.RawJob.Name} FROM {Schema.ArchivedJob.TableName} WHERE {where} ORDER BY rowid";
                var parameter = command.CreateParameter();
                parameter.Value = value;
                command.Parameters.Add(parameter);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A row whose JSON cannot be deserialized throws here, and the whole read
                        // ends.
                        jobs.Add(JsonConvert.DeserializeObject<Job>(reader.GetString(0), JsonSettings));
                    }
                }
            }

            return jobs;
        }
    }
}
