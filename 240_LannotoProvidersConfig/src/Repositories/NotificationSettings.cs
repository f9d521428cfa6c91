/*
 * Stores notification settings and their notification servers, building every statement with the
 * database's query builder and running it on commands created from the repository context. Reading
 * a setting maps its row and then runs a second, left-joined query that loads its email and
 * event-log servers together with their credential rows. Passwords for those credentials come from
 * the protected-data repository. Writes go setting row first, then each server, and each server's
 * credential is written through the credentials repository before its server row so the server's
 * credential foreign key can hold the credential's ID. Deletes run the other way: credentials,
 * then server rows, then the setting row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using HashType = Lannoto.Vmb.SharedContracts.Data.Config.HashType;
using Schema = Lannoto.Providers.Config.Helpers.Schema;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Setting and server IDs are GUID strings assigned here when empty. They are written onto the
    /// instances passed in, so callers can read the new IDs back from their own objects.
    /// </summary>
    public class NotificationSettings : Repository<NotificationSetting>, INotificationSettings
    {
        /// <summary>
        /// Used for query builders and ParseDataRowMember conversions, while commands are created
        /// from the base class's Context.
        /// </summary>
        private readonly IDatabase database;

        public NotificationSettings(
            IDatabaseContext context,
            IDatabase database,
            IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // Only this argument is checked here; context and repositoryProvider go straight to
            // the base constructor.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            this.database = database;
        }

        /// <summary>
        /// Fills an existing NotificationSetting from the current row, passing true as
        /// ParseDataRowMember's second argument only for the enum-typed NotificationType column.
        /// The last step runs a separate query for the setting's servers while the caller's reader
        /// is still open on the same context, so each mapped setting costs one extra query.
        /// </summary>
        protected override void Map(IDataRecord record, NotificationSetting notificationSetting)
        {
            notificationSetting.ID = database.ParseDataRowMember<string>(
                record[Schema.NotificationSetting.NotificationSettingId.Name], false);
            notificationSetting.NotificationType =
                database.ParseDataRowMember<NotificationType>(
                    record[Schema.NotificationSetting.NotificationType.Name], true);
            notificationSetting.NotifySuccess =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationSetting.NotifySuccess.Name], false);
            notificationSetting.NotifyWarnings =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationSetting.NotifyWarnings.Name], false);
            notificationSetting.NotifyFailure =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationSetting.NotifyFailure.Name], false);
            notificationSetting.NotifyRestoreSuccess =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationSetting.NotifyRestoreSuccess.Name], false);
            notificationSetting.NotifyRestoreFailure =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationSetting.NotifyRestoreFailure.Name], false);
            notificationSetting.NotifyErrorMessage =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationSetting.NotifyErrorMessage.Name], false);
            notificationSetting.SendAsDailyDigest =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationSetting.SendAsDailyDigest.Name], false);
            notificationSetting.SendAsDailyDigestHour =
                database.ParseDataRowMember<int>(
                    record[Schema.NotificationSetting.SendAsDailyDigestHour.Name], false);
            notificationSetting.SendAsDailyDigestMinute =
                database.ParseDataRowMember<int>(
                    record[Schema.NotificationSetting.SendAsDailyDigestMinute.Name], false);
            notificationSetting.AllowFromMsp =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationSetting.AllowFromMsp.Name], false);
            notificationSetting.SendStatusEmail =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationSetting.SendStatusEmail.Name], false);
            // Trigger hour and minute are read as int?, matching MapNotificationSettingValues,
            // which writes null back when these have no value.
            notificationSetting.StatusEmailTriggerHour =
                database.ParseDataRowMember<int?>(
                    record[Schema.NotificationSetting.StatusEmailTriggerHour.Name], false);
            notificationSetting.StatusEmailTriggerMinute =
                database.ParseDataRowMember<int?>(
                    record[Schema.NotificationSetting.StatusEmailTriggerMinute.Name], false);
            // Needs ID to be set already, which is why ID is mapped first.
            notificationSetting.NotificationServers = GetNotificationServers(notificationSetting.ID);
        }

        /// <summary>
        /// Returns the first row matching the ID. The loop body returns on its first pass, so any
        /// further matching rows are ignored.
        /// </summary>
        public NotificationSetting Get(string id)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTables(Schema.NotificationSetting.TableName);
            queryBuilder.AddWhere(
                Schema.NotificationSetting.NotificationSettingId.Name,
                Comparison.Equals,
                id,
                ComparisonMode.SqliteDefault,
                LogicOperator.And);
            var query = queryBuilder.BuildQuery("Get");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var notificationSetting = new NotificationSetting();
                        Map(reader, notificationSetting);
                        return notificationSetting;
                    }
                }
            }

            // Reached only when the query yields no row; the message carries an error code and the
            // requested ID, separated by |^|.
            throw new Exception($"ALTERR_CONFIGREPOS_062|^|{id}");
        }

        /// <summary>
        /// Loads every setting with no filter. An empty table gives an empty list, and each setting
        /// still triggers its own server query through Map.
        /// </summary>
        public List<NotificationSetting> Get()
        {
            var notificationSettings = new List<NotificationSetting>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTables(Schema.NotificationSetting.TableName);
            var query = queryBuilder.BuildQuery("Get");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var notificationSetting = new NotificationSetting();
                        Map(reader, notificationSetting);
                        notificationSettings.Add(notificationSetting);
                    }
                }
            }

            return notificationSettings;
        }

        /// <summary>
        /// Acts as an upsert keyed only on whether ID is empty. An empty or null ID gets a new GUID
        /// and an insert. Any non-empty ID is sent to Update and no insert is attempted, even when
        /// no row with that ID exists yet.
        /// </summary>
        public string Create(NotificationSetting notificationSetting)
        {
            if (string.IsNullOrEmpty(notificationSetting.ID))
            {
                // The GUID is written onto the caller's object, so the inserted row, the returned
                // value and the servers' foreign keys all use the same ID.
                notificationSetting.ID = Guid.NewGuid().ToString();
            }
            else
            {
                // Update if ID already exists
                Update(notificationSetting);
                return notificationSetting.ID;
            }
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.NotificationSetting.TableName);
            // The value map includes the ID column, so the insert stores the GUID assigned above.
            queryBuilder.Inserts = MapNotificationSettingValues(notificationSetting);
            var query = queryBuilder.BuildQuery("Create");

            int count;
            bool result;

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                // The affected-row count is turned into invariant-culture text and parsed back.
                // result depends on that parse, and the count's value is not checked afterwards.
                result = int.TryParse(
                    command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out count);
            }

            if (result)
            {
                // Servers are inserted only after the setting row, each with this setting's ID as
                // its foreign key. An exception from any server ends the loop and propagates out
                // of Create.
                foreach (NotificationServer settingsNotificationServer in notificationSetting.NotificationServers)
                {
                    CreateNotificationServer(settingsNotificationServer, notificationSetting.ID);
                }
            }

            if (result)
            {
                Context.Tracer.Debug(
                    $"Notification Setting ID: {notificationSetting.ID} has been created", this);
                return notificationSetting.ID;
            }
            Context.Tracer.Debug(
                $"Notification Setting ID: {notificationSetting.ID} could not be created - Command Failed", this);
            // Error code only, without the ID, unlike the Get and server errors.
            throw new Exception("ALTERR_CONFIGREPOS_063");
        }

        /// <summary>
        /// Returns true once every item has gone through; the first exception propagates and later
        /// items are not processed. Items that already have an ID are updated rather than inserted,
        /// following Create's rule.
        /// </summary>
        public bool Create(IEnumerable<NotificationSetting> notificationSettings)
        {
            foreach (NotificationSetting notificationSetting in notificationSettings)
            {
                Create(notificationSetting);
            }

            return true;
        }

        /// <summary>
        /// Rewrites every column of the setting row, the ID column included, and returns the
        /// affected-row count, which is 0 when no row has that ID. Its servers are then updated one
        /// by one. A server not yet stored is not inserted here, because UpdateNotificationServer
        /// only issues an update keyed on the server's ID.
        /// </summary>
        public int Update(NotificationSetting notificationSetting)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.NotificationSetting.TableName);
            queryBuilder.Updates = MapNotificationSettingValues(notificationSetting);
            queryBuilder.AddWhere(
                Schema.NotificationSetting.NotificationSettingId.Name,
                Comparison.Equals,
                notificationSetting.ID,
                ComparisonMode.SqliteDefault,
                LogicOperator.And);
            var query = queryBuilder.BuildQuery("Update");

            int count;
            bool result;

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                result = int.TryParse(
                    command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out count);
            }

            if (result)
            {
                // Servers held in the table but absent from NotificationServers are left
                // untouched; removing them takes a separate RemoveNotificationServers call.
                foreach (NotificationServer notificationServer in notificationSetting.NotificationServers)
                {
                    UpdateNotificationServer(notificationServer, notificationSetting.ID);
                    Context.Tracer.Debug(
                        $"Notification Server ID: {notificationServer.ID} has been updated with Notification Setting ID: {notificationSetting.ID}",
                        this);
                }
            }

            if (result)
            {
                Context.Tracer.Debug(
                    $"Notification Setting ID: {notificationSetting.ID} has been updated", this);
                return count;
            }
            Context.Tracer.Debug(
                $"Notification Setting ID: {notificationSetting.ID} could not be updated", this);
            throw new Exception("ALTERR_CONFIGREPOS_064");
        }

        /// <summary>
        /// Same contract as the Create overload: true on completion, and the first exception
        /// propagates.
        /// </summary>
        public bool Update(IEnumerable<NotificationSetting> notificationSettings)
        {
            foreach (NotificationSetting notificationSetting in notificationSettings)
            {
                Update(notificationSetting);
            }

            return true;
        }

        /// <summary>
        /// Works from the in-memory object: the credentials deleted are those attached to its
        /// NotificationServers, not ones read from the table. A setting loaded through Get carries
        /// them, because its servers are mapped with credentials. Rows go child to parent:
        /// credentials, then servers by setting foreign key, then the setting.
        /// </summary>
        public void Delete(NotificationSetting notificationSetting)
        {
            // Delete associated Credentials
            var credentialIds = string.Empty;

            foreach (NotificationServer notificationServer in notificationSetting.NotificationServers)
            {
                // Server types other than Email and EventLog add no credential ID.
                switch (notificationServer.NotificationServerType)
                {
                    case NotificationServerType.Email:
                        Context.Tracer.Debug(
                            "NotificationServer is of type Email", this);
                        var emailNotificationServer = (EmailNotificationServer)notificationServer;
                        if (emailNotificationServer.SmtpCredential != null)
                        {
                            credentialIds += ToInListItem(emailNotificationServer.SmtpCredential.ID);
                        }
                        break;
                    case NotificationServerType.EventLog:
                        Context.Tracer.Debug(
                            "NotificationServer is of type EventLog", this);
                        var eventLogNotificationServer = (EventLogNotificationServer)notificationServer;
                        if (eventLogNotificationServer.HostCredential != null)
                        {
                            credentialIds += ToInListItem(eventLogNotificationServer.HostCredential.ID);
                        }
                        break;
                }
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.Credential.TableName);
            // Example: credentials a and b build "'a', 'b', ", which Trim and Trim(',') reduce to
            // "'a', 'b'". With no credentials the list is empty, and the delete still runs.
            queryBuilder.AddWhere(
                Schema.Credential.CredentialId.Name,
                Comparison.In,
                credentialIds.Trim().Trim(','),
                ComparisonMode.SqliteDefault,
                LogicOperator.And);
            var query = queryBuilder.BuildQuery("Delete");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug("Credentials have been deleted", this);

            // Delete Notification Servers associated with Notification setting
            queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.NotificationServer.TableName);
            queryBuilder.AddWhere(
                Schema.NotificationServer.NotificationSettingFk.Name,
                Comparison.Equals,
                notificationSetting.ID,
                ComparisonMode.SqliteDefault,
                LogicOperator.And);
            var query1 = queryBuilder.BuildQuery("Delete");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query1;
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug("Notification Servers have been deleted", this);

            // Delete Notification setting
            queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.NotificationSetting.TableName);
            queryBuilder.AddWhere(
                Schema.NotificationSetting.NotificationSettingId.Name,
                Comparison.Equals,
                notificationSetting.ID,
                ComparisonMode.SqliteDefault,
                LogicOperator.And);
            var query2 = queryBuilder.BuildQuery("Delete");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query2;
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug(
                $"Notification Setting ID: {notificationSetting.ID} has been deleted", this);
        }

        public bool Delete(IEnumerable<NotificationSetting> notificationSettings)
        {
            foreach (NotificationSetting notificationSetting in notificationSettings)
            {
                Delete(notificationSetting);
            }

            return true;
        }

        /// <summary>
        /// Inserts each server under the given setting ID, creating its credential first. Returns
        /// true when all succeed; the first failure's exception propagates.
        /// </summary>
        public bool AssignNotificationServers(
            IEnumerable<NotificationServer> notificationServers,
            string notificationSettingId)
        {
            foreach (NotificationServer notificationServer in notificationServers)
            {
                CreateNotificationServer(notificationServer, notificationSettingId);
            }

            return true;
        }

        /// <summary>
        /// Updates each server and its credential under the given setting ID; servers without a
        /// stored row are not inserted.
        /// </summary>
        public bool UpdateNotificationServers(
            IEnumerable<NotificationServer> notificationServers,
            string notificationSettingId)
        {
            foreach (NotificationServer notificationServer in notificationServers)
            {
                UpdateNotificationServer(notificationServer, notificationSettingId);
            }

            return true;
        }

        /// <summary>
        /// Deletes each server's credential through the credentials repository, one call per
        /// credential, then removes all the server rows with a single IN delete.
        /// </summary>
        public bool RemoveNotificationServers(
            IEnumerable<NotificationServer> notificationServers)
        {
            // Materialized once so that the credential pass and the ID aggregation enumerate the
            // same items.
            var notificationServerIds = notificationServers.ToList();

            var credentialsRepository = RepositoryProvider.GetRepository<ICredentials>();

            foreach (NotificationServer notificationServer in notificationServerIds)
            {
                switch (notificationServer.NotificationServerType)
                {
                    case NotificationServerType.Email:
                        Context.Tracer.Debug(
                            "NotificationServer is of type Email", this);
                        var emailNotificationServer = (EmailNotificationServer)notificationServer;
                        if (emailNotificationServer.SmtpCredential != null)
                        {
                            credentialsRepository.Delete(emailNotificationServer.SmtpCredential.ID);
                        }
                        break;
                    case NotificationServerType.EventLog:
                        Context.Tracer.Debug(
                            "NotificationServer is of type EventLog", this);
                        var eventLogNotificationServer = (EventLogNotificationServer)notificationServer;
                        if (eventLogNotificationServer.HostCredential != null)
                        {
                            credentialsRepository.Delete(eventLogNotificationServer.HostCredential.ID);
                        }
                        break;
                }
            }

            // Example: server IDs x and y' fold to "'x', 'y''', ", because ToInListItem doubles
            // the embedded quote; the trims below then drop the trailing comma.
            var serverIds = notificationServerIds.Aggregate(
                string.Empty,
                (current, notificationServer) =>
                current + ToInListItem(notificationServer.ID));

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.NotificationServer.TableName);
            queryBuilder.AddWhere(
                Schema.NotificationServer.NotificationServerId.Name,
                Comparison.In,
                serverIds.Trim().Trim(','),
                ComparisonMode.SqliteDefault,
                LogicOperator.And);
            var query = queryBuilder.BuildQuery("RemoveNotificationServers");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug("Notification Servers have been removed", this);
            return true;
        }

        /// <summary>
        /// Quotes one value for an SQL IN list by doubling embedded single quotes, and appends a
        /// comma and a space that callers trim off the last item. A null value becomes the empty
        /// quoted string ''.
        /// </summary>
        private static string ToInListItem(string value)
        {
            return $"'{(value ?? string.Empty).Replace("'", "''")}', ";
        }

        /// <summary>
        /// Loads the servers of one setting. Credentials are left-joined, so a server without a
        /// credential still appears, and its empty credential columns make the credential mappers
        /// skip it. Rows whose type is neither Email nor EventLog are skipped.
        /// </summary>
        private IEnumerable<NotificationServer> GetNotificationServers(string notificationSettingId)
        {
            var notificationServers = new List<NotificationServer>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.NotificationServer.TableName);
            // Credential and server columns arrive in the same row, so the mappers read credential
            // columns by name from the same reader.
            queryBuilder.AddJoin(
                JoinType.LeftJoin,
                Schema.Credential.TableName,
                Schema.Credential.CredentialId.Name,
                Comparison.Equals,
                Schema.NotificationServer.TableName,
                Schema.NotificationServer.CredentialFk.Name,
                ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(
                Schema.NotificationServer.NotificationSettingFk.Name,
                Comparison.Equals,
                notificationSettingId,
                ComparisonMode.SqliteDefault,
                LogicOperator.And);
            var query = queryBuilder.BuildQuery("GetNotificationServers");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        switch (
                            database.ParseDataRowMember<NotificationServerType>(
                                reader[Schema.NotificationServer.NotificationServerType.Name], true))
                        {
                            case NotificationServerType.Email:
                                var emailNotificationServer = new EmailNotificationServer();
                                // true makes the email mapper load SmtpCredential; the public
                                // GetNotificationServers leaves it false.
                                MapEmailNotificationServer(reader, emailNotificationServer, true);
                                notificationServers.Add(emailNotificationServer);
                                break;
                            case NotificationServerType.EventLog:
                                var eventLogNotificationServer = new EventLogNotificationServer();
                                MapEventLogNotificationServer(reader, eventLogNotificationServer);
                                notificationServers.Add(eventLogNotificationServer);
                                break;
                        }
                    }
                }
            }

            return notificationServers;
        }

        /// <summary>
        /// Assigns missing IDs to the server and its credential, writes the credential, then
        /// inserts the server row. The order matters: MapNotificationServerValues copies the
        /// credential's ID into the CredentialFk column, so that ID must be set before the insert
        /// is built.
        /// </summary>
        private void CreateNotificationServer(
            NotificationServer notificationServer,
            string notificationSettingId)
        {
            if (string.IsNullOrEmpty(notificationServer.ID))
            {
                notificationServer.ID = Guid.NewGuid().ToString();
            }

            var credentialsRepository = RepositoryProvider.GetRepository<ICredentials>();

            switch (notificationServer.NotificationServerType)
            {
                case NotificationServerType.Email:
                    Context.Tracer.Debug(
                        "NotificationServer is of type Email", this);
                    var emailNotificationServer = (EmailNotificationServer)notificationServer;

                    if (emailNotificationServer.SmtpCredential != null)
                    {
                        if (string.IsNullOrEmpty(emailNotificationServer.SmtpCredential.ID))
                        {
                            emailNotificationServer.SmtpCredential.ID = Guid.NewGuid().ToString();
                        }
                        // Create is called whether or not the credential already had an ID; only
                        // an empty ID is replaced.
                        credentialsRepository.Create(emailNotificationServer.SmtpCredential);
                    }
                    break;
                case NotificationServerType.EventLog:
                    Context.Tracer.Debug(
                        "NotificationServer is of type EventLog", this);
                    var eventLogNotificationServer = (EventLogNotificationServer)notificationServer;

                    if (eventLogNotificationServer.HostCredential != null)
                    {
                        if (string.IsNullOrEmpty(eventLogNotificationServer.HostCredential.ID))
                        {
                            eventLogNotificationServer.HostCredential.ID = Guid.NewGuid().ToString();
                        }
                        credentialsRepository.Create(eventLogNotificationServer.HostCredential);
                    }
                    break;
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.NotificationServer.TableName);
            queryBuilder.Inserts = MapNotificationServerValues(notificationServer, notificationSettingId);
            var query = queryBuilder.BuildQuery("CreateNotificationServer");

            bool result;

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                int count;
                result = int.TryParse(
                    command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture),
                    out count);
            }

            if (result)
            {
                Context.Tracer.Debug(
                    $"Notification Server ID: {notificationServer.ID} for Notification Setting ID: {notificationSettingId} has been created",
                    this);
                return;
            }
            Context.Tracer.Debug(
                $"Notification Server ID: {notificationServer.ID} for Notification Setting ID: {notificationSettingId} could not be created - Command Failed",
                this);
            // Error code plus the setting ID, not the server ID.
            throw new Exception($"ALTERR_CONFIGREPOS_065|^|{notificationSettingId}");
        }

        /// <summary>
        /// Unlike CreateNotificationServer, this creates a credential that has no ID and updates
        /// one that has an ID. The server row is then updated by its own ID, and its setting
        /// foreign key is rewritten to notificationSettingId, which can move a server to another
        /// setting.
        /// </summary>
        private void UpdateNotificationServer(
            NotificationServer notificationServer,
            string notificationSettingId)
        {
            bool result;

            var credentialsRepository = RepositoryProvider.GetRepository<ICredentials>();

            switch (notificationServer.NotificationServerType)
            {
                case NotificationServerType.Email:
                    Context.Tracer.Debug(
                        "NotificationServer is of type Email", this);
                    var emailNotificationServer = (EmailNotificationServer)notificationServer;

                    if (emailNotificationServer.SmtpCredential != null)
                    {
                        if (string.IsNullOrEmpty(emailNotificationServer.SmtpCredential.ID))
                        {
                            emailNotificationServer.SmtpCredential.ID = Guid.NewGuid().ToString();
                            credentialsRepository.Create(emailNotificationServer.SmtpCredential);
                        }
                        else
                        {
                            credentialsRepository.Update(emailNotificationServer.SmtpCredential);
                        }
                    }

                    break;
                case NotificationServerType.EventLog:
                    Context.Tracer.Debug(
                        "NotificationServer is of type EventLog", this);
                    var eventLogNotificationServer = (EventLogNotificationServer)notificationServer;

                    if (eventLogNotificationServer.HostCredential != null)
                    {
                        if (string.IsNullOrEmpty(eventLogNotificationServer.HostCredential.ID))
                        {
                            eventLogNotificationServer.HostCredential.ID = Guid.NewGuid().ToString();
                            credentialsRepository.Create(eventLogNotificationServer.HostCredential);
                        }
                        else
                        {
                            credentialsRepository.Update(eventLogNotificationServer.HostCredential);
                        }
                    }
                    break;
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.NotificationServer.TableName);
            // A server whose credential is null gets a null CredentialFk here, which detaches it
            // without deleting the credential row.
            queryBuilder.Updates = MapNotificationServerValues(notificationServer, notificationSettingId);
            queryBuilder.AddWhere(
                Schema.NotificationServer.NotificationServerId.Name,
                Comparison.Equals,
                notificationServer.ID,
                ComparisonMode.SqliteDefault,
                LogicOperator.And);
            var query = queryBuilder.BuildQuery("UpdateNotificationServer");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                int count;
                result = int.TryParse(
                    command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture),
                    out count);
            }

            if (result)
            {
                Context.Tracer.Debug(
                    $"Notification Server ID: {notificationServer.ID} for Notification Setting ID: {notificationSettingId} has been updated",
                    this);
                return;
            }
            Context.Tracer.Debug(
                $"Notification Server ID: {notificationServer.ID} for Notification Setting ID: {notificationSettingId} could not be updated - Command Failed",
                this);
            throw new Exception($"ALTERR_CONFIGREPOS_066|^|{notificationSettingId}");
        }

        /// <summary>
        /// Reads the server columns of a joined row. The type is set directly rather than parsed,
        /// since the caller has already switched on it. Credentials are read only when
        /// mapCredentials is true, so by default SmtpCredential stays as the new object had it.
        /// </summary>
        private void MapEmailNotificationServer(
            IDataRecord record,
            EmailNotificationServer emailNotificationServer,
            bool mapCredentials = false)
        {
            emailNotificationServer.ID =
                database.ParseDataRowMember<string>(
                    record[Schema.NotificationServer.NotificationServerId.Name], false);
            emailNotificationServer.NotificationServerType = NotificationServerType.Email;
            emailNotificationServer.SmtpServer =
                database.ParseDataRowMember<string>(
                    record[Schema.NotificationServer.SmtpServer.Name], false);
            emailNotificationServer.SmtpPort =
                database.ParseDataRowMember<int>(
                    record[Schema.NotificationServer.SmtpPort.Name], false);
            emailNotificationServer.SmtpFrom =
                database.ParseDataRowMember<string>(
                    record[Schema.NotificationServer.SmtpFrom.Name], false);
            emailNotificationServer.SmtpRecipients =
                database.ParseDataRowMember<string>(
                    record[Schema.NotificationServer.SmtpRecipients.Name], false);
            emailNotificationServer.SmtpEnableSsl =
                database.ParseDataRowMember<bool>(
                    record[Schema.NotificationServer.SmtpEnableSsl.Name], false);

            if (mapCredentials)
            {
                MapUserAccountCredentials(record, emailNotificationServer);
            }
        }

        /// <summary>
        /// Unlike the email mapper, this always reads the joined credential columns.
        /// </summary>
        private void MapEventLogNotificationServer(
            IDataRecord record,
            EventLogNotificationServer eventLogNotificationServer)
        {
            eventLogNotificationServer.ID =
                database.ParseDataRowMember<string>(
                    record[Schema.NotificationServer.NotificationServerId.Name], false);
            eventLogNotificationServer.NotificationServerType = NotificationServerType.EventLog;
            eventLogNotificationServer.HostAddress =
                database.ParseDataRowMember<string>(
                    record[Schema.NotificationServer.HostAddress.Name], false);
            MapNetworkCredentials(record, eventLogNotificationServer);
        }

        /// <summary>
        /// Builds the column-to-value map used for both inserting and updating a setting.
        /// NotificationType is stored by enum name through Enum.GetName, which yields null for a
        /// value the enum does not define.
        /// </summary>
        private static Dictionary<string, object> MapNotificationSettingValues(
            NotificationSetting notificationSetting)
        {
            var notificationSettingValues = new Dictionary<string, object>
            {
                { Schema.NotificationSetting.NotificationSettingId.Name, notificationSetting.ID },
                {
                    Schema.NotificationSetting.NotificationType.Name,
                    Enum.GetName(typeof(NotificationType), notificationSetting.NotificationType)
                },
                { Schema.NotificationSetting.NotifySuccess.Name, notificationSetting.NotifySuccess },
                { Schema.NotificationSetting.NotifyWarnings.Name, notificationSetting.NotifyWarnings },
                { Schema.NotificationSetting.NotifyFailure.Name, notificationSetting.NotifyFailure },
                {
                    Schema.NotificationSetting.NotifyRestoreSuccess.Name,
                    notificationSetting.NotifyRestoreSuccess
                },
                {
                    Schema.NotificationSetting.NotifyRestoreFailure.Name,
                    notificationSetting.NotifyRestoreFailure
                },
                {
                    Schema.NotificationSetting.NotifyErrorMessage.Name,
                    notificationSetting.NotifyErrorMessage
                },
                {
                    Schema.NotificationSetting.SendAsDailyDigest.Name,
                    notificationSetting.SendAsDailyDigest
                },
                {
                    Schema.NotificationSetting.SendAsDailyDigestHour.Name,
                    notificationSetting.SendAsDailyDigestHour
                },
                {
                    Schema.NotificationSetting.SendAsDailyDigestMinute.Name,
                    notificationSetting.SendAsDailyDigestMinute
                },
                {
                    Schema.NotificationSetting.AllowFromMsp.Name,
                    notificationSetting.AllowFromMsp
                },
                {
                    Schema.NotificationSetting.SendStatusEmail.Name,
                    notificationSetting.SendStatusEmail
                }
            };
            // Both branches add the key, so the map always has this column. An unset trigger hour
            // writes null and clears any stored value on update; for example, 7 writes 7 and null
            // writes null.
            if (notificationSetting.StatusEmailTriggerHour.HasValue)
            {
                notificationSettingValues.Add(
                    Schema.NotificationSetting.StatusEmailTriggerHour.Name,
                    notificationSetting.StatusEmailTriggerHour.Value);
            }
            else
            {
                notificationSettingValues.Add(
                    Schema.NotificationSetting.StatusEmailTriggerHour.Name, null);
            }
            if (notificationSetting.StatusEmailTriggerMinute.HasValue)
            {
                notificationSettingValues.Add(
                    Schema.NotificationSetting.StatusEmailTriggerMinute.Name,
                    notificationSetting.StatusEmailTriggerMinute.Value);
            }
            else
            {
                notificationSettingValues.Add(
                    Schema.NotificationSetting.StatusEmailTriggerMinute.Name, null);
            }

            return notificationSettingValues;
        }

        /// <summary>
        /// Builds the server row map: ID, type name and setting foreign key for every server, then
        /// the columns of its type. A type other than Email or EventLog gets only those three
        /// columns and no CredentialFk.
        /// </summary>
        private static Dictionary<string, object> MapNotificationServerValues(
            NotificationServer notificationServer,
            string notificationSettingId)
        {
            var notificationServerValues = new Dictionary<string, object>
            {
                { Schema.NotificationServer.NotificationServerId.Name, notificationServer.ID },
                {
                    Schema.NotificationServer.NotificationServerType.Name,
                    Enum.GetName(
                        typeof(NotificationServerType), notificationServer.NotificationServerType)
                },
                {
                    Schema.NotificationServer.NotificationSettingFk.Name,
                    notificationSettingId
                }
            };

            switch (notificationServer.NotificationServerType)
            {
                case NotificationServerType.Email:
                    var emailNotificationServer = (EmailNotificationServer)notificationServer;
                    notificationServerValues.Add(
                        Schema.NotificationServer.SmtpServer.Name,
                        emailNotificationServer.SmtpServer);
                    notificationServerValues.Add(
                        Schema.NotificationServer.SmtpPort.Name,
                        emailNotificationServer.SmtpPort);
                    notificationServerValues.Add(
                        Schema.NotificationServer.SmtpFrom.Name,
                        emailNotificationServer.SmtpFrom);
                    notificationServerValues.Add(
                        Schema.NotificationServer.SmtpRecipients.Name,
                        emailNotificationServer.SmtpRecipients);
                    notificationServerValues.Add(
                        Schema.NotificationServer.SmtpEnableSsl.Name,
                        emailNotificationServer.SmtpEnableSsl);
                    // A missing credential writes null, which clears the link on update.
                    notificationServerValues.Add(
                        Schema.NotificationServer.CredentialFk.Name,
                        emailNotificationServer.SmtpCredential != null ?
                        emailNotificationServer.SmtpCredential.ID :
                        null);
                    break;
                case NotificationServerType.EventLog:
                    var eventLogNotificationServer = (EventLogNotificationServer)notificationServer;
                    notificationServerValues.Add(
                        Schema.NotificationServer.HostAddress.Name,
                        eventLogNotificationServer.HostAddress);
                    notificationServerValues.Add(
                        Schema.NotificationServer.CredentialFk.Name,
                        eventLogNotificationServer.HostCredential != null ?
                        eventLogNotificationServer.HostCredential.ID :
                        null);
                    break;
            }

            return notificationServerValues;
        }

        /// <summary>
        /// Leaves SmtpCredential untouched when the joined credential ID is empty, as with a server
        /// that has no matching credential row. The Password column is used as a key: the
        /// credential's password is the value the protected-data repository returns for it, and an
        /// empty key gives an empty password.
        /// </summary>
        protected void MapUserAccountCredentials(IDataRecord record, EmailNotificationServer notificationServer)
        {
            if (string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name], false)))
            {
                return;
            }

            var protectedDataRepository = RepositoryProvider.GetRepository<IProtectedDatas>();

            string protectedData = "";

            string id = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name], false);
            if (!string.IsNullOrEmpty(id))
            {
                protectedData = protectedDataRepository.GetValue(id).Value;
            }

            notificationServer.SmtpCredential = new UserAccountCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name], false),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name], false),
                protectedData,
                HashType.NoHash,
                0,
                true
                );
        }

        /// <summary>
        /// Same steps as MapUserAccountCredentials, but also reads the Domain column and builds a
        /// NetworkCredential for the event-log server's HostCredential.
        /// </summary>
        protected void MapNetworkCredentials(IDataRecord record, EventLogNotificationServer notificationServer)
        {
            if (string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name], false)))
            {
                return;
            }

            var protectedDataRepository = RepositoryProvider.GetRepository<IProtectedDatas>();
            string protectedData = "";

            string id = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name], false);
            if (!string.IsNullOrEmpty(id))
            {
                protectedData = protectedDataRepository.GetValue(id).Value;
            }

            notificationServer.HostCredential = new NetworkCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name], false),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name], false),
                protectedData,
                database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name], false)
                );
        }

        /// <summary>
        /// Returns one CredentialFk entry per server row, across all settings. Duplicates are kept,
        /// and rows without a credential still add their empty value.
        /// </summary>
        public List<string> GetNotificationServerCredentialsFk()
        {
            var credentialFkList = new List<string>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectColumn(Schema.NotificationServer.CredentialFk.Name);
            queryBuilder.SelectFromTable(Schema.NotificationServer.TableName);
            var query = queryBuilder.BuildQuery("GetNotificationServerCredentialsFk");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        credentialFkList.Add(database.ParseDataRowMember<string>(
                            reader[Schema.NotificationServer.CredentialFk.Name], false));
                    }
                }
            }

            return credentialFkList;
        }

        /// <summary>
        /// Detaches the given credential from every server that references it by setting their
        /// CredentialFk to null; the credential row itself is not deleted here. Matching no rows
        /// still counts as success and is logged as updated.
        /// </summary>
        public void UpdateNotificationServerCredentialsFk(string credentialsFk)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.NotificationServer.TableName);
            queryBuilder.Updates = new Dictionary<string, object>
            {
                {Schema.NotificationServer.CredentialFk.Name, null}
            };
            queryBuilder.AddWhere(
                Schema.NotificationServer.CredentialFk.Name,
                Comparison.Equals,
                credentialsFk,
                ComparisonMode.SqliteDefault,
                LogicOperator.And);
            var query = queryBuilder.BuildQuery("UpdateNotificationServerCredentialsFk");

            bool result;

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                int count;
                result = int.TryParse(
                    command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out count);
            }

            if (result)
            {
                Context.Tracer.Debug(
                    $"Notification Server CredentialFk : {credentialsFk}, has been updated", this);
                return;
            }
            Context.Tracer.Debug(
                $"Notification Server CredentialFk : {credentialsFk}, could not be updated - Command Failed", this);
            throw new Exception($"ALTERR_CONFIGREPOS_067|^|{credentialsFk}");
        }

        /// <summary>
        /// Returns every server of one type across all settings. The type filter compares the
        /// column with the enum's name using OrdinalIgnoreCase. Email servers are mapped without
        /// credentials, so their SmtpCredential is not filled, while event-log servers still get
        /// HostCredential.
        /// </summary>
        public IEnumerable<NotificationServer> GetNotificationServers(NotificationServerType notificationServerType)
        {
            var notificationServers = new List<NotificationServer>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.NotificationServer.TableName);
            queryBuilder.AddJoin(
                JoinType.LeftJoin,
                Schema.Credential.TableName,
                Schema.Credential.CredentialId.Name,
                Comparison.Equals,
                Schema.NotificationServer.TableName,
                Schema.NotificationServer.CredentialFk.Name,
                ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(
                Schema.NotificationServer.NotificationServerType.Name,
                Comparison.Equals,
                notificationServerType.ToString(),
                ComparisonMode.OrdinalIgnoreCase,
                LogicOperator.And);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery("GetNotificationServers");

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        switch (
                            database.ParseDataRowMember<NotificationServerType>(
                                reader[Schema.NotificationServer.NotificationServerType.Name], true))
                        {
                            case NotificationServerType.Email:
                                var emailNotificationServer = new EmailNotificationServer();
                                MapEmailNotificationServer(reader, emailNotificationServer);
                                notificationServers.Add(emailNotificationServer);
                                break;
                            case NotificationServerType.EventLog:
                                var eventLogNotificationServer = new EventLogNotificationServer();
                                MapEventLogNotificationServer(reader, eventLogNotificationServer);
                                notificationServers.Add(eventLogNotificationServer);
                                break;
                        }
                    }
                }
            }

            return notificationServers;
        }
    }
}
