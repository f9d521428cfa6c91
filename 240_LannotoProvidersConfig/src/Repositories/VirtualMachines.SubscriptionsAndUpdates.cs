#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;

#endregion

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Manages the requests for Virtual Machine records
    /// </summary>
    public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead
    {
        /// <summary>
        /// Get Virtual Machines whom are subscribed to a specified Backup Schedule
        /// </summary>
        /// <param name="includeRemovedHosts">When True; results will include Virtual Machines whom are related to a Backup Schedule and a Removed Host</param>
        /// <param name="backupScheduleId">Specifies the Backup Schedule to get subscribers of</param>
        /// <returns>List of Virtual Machine Objects</returns>
        public IEnumerable<VirtualMachineBase> GetSubscribers(string backupScheduleId, bool includeRemovedHosts = false)
        {
            var returnValue = new List<VirtualMachineBase>();

            //build the query using our internal query builder
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.InnerJoin,
                Schema.ScheduleSubscriber.TableName,
                Schema.ScheduleSubscriber.VmFk.Name,
                Comparison.Equals,
                Schema.VirtualMachine.TableName,
                Schema.VirtualMachine.VirtualMachineDbId.Name);
            // The inner join to Host drops any machine whose HostFk matches no host row, even when
            // includeRemovedHosts is true.
            queryBuilder.AddJoin(JoinType.InnerJoin,
                Schema.Host.TableName,
                Schema.Host.HostId.Name,
                Comparison.Equals,
                Schema.VirtualMachine.TableName,
                Schema.VirtualMachine.HostFk.Name);
            // The left join keeps machines that have no backup settings row; their settings
            // columns read back as null for MapBackupSetting.
            queryBuilder.AddJoin(JoinType.LeftJoin,
                Schema.VirtualMachineBackupSetting.TableName,
                Schema.VirtualMachineBackupSetting.VmDatabaseId.Name,
                Comparison.Equals,
                Schema.VirtualMachine.TableName,
                Schema.VirtualMachine.VirtualMachineDbId.Name);
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.BackupScheduleFk.Name, Comparison.Equals, backupScheduleId);

            if (!includeRemovedHosts)
            {
                // if they don't want removed hosts, we need an additional where clause
                var removedHostClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                removedHostClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
                queryBuilder.AddWhere(removedHostClause);
            }

            string sqlQuery = queryBuilder.BuildQuery();
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = sqlQuery;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var virtualMachine = new VirtualMachineBase();
                        // Map, MapBackupSetting and MapEncryptionKeyOverride all read the same
                        // joined row, so columns from every joined table have to stay in the
                        // select.
                        this.Map(reader, virtualMachine);
                        this.MapBackupSetting(reader, virtualMachine);
                        this.MapEncryptionKeyOverride(reader, virtualMachine);
                        returnValue.Add(virtualMachine);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Subscribe a Virtual Machine to a Backup Schedule
        /// </summary>
        /// <param name="virtualMachineDbId">The Database ID of the Virtual Machine to add as Subscriber</param>
        /// <param name="backupScheduleId">The ID of the Backup Schedule that is being subscribed to</param>
        public void Subscribe(string virtualMachineDbId, string backupScheduleId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);
            queryBuilder.Inserts = MapVirtualMachineSubscriberValues(virtualMachineDbId, backupScheduleId);

            int rowsChanged = 0;
            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                rowsChanged = command.ExecuteNonQuery();
            }

            // The row count is only traced, so an insert that changes zero rows does not raise.
            Context.Tracer.Debug($"Virtual Machine ID: {virtualMachineDbId} has been subscribed to Backup Schedule ID: {backupScheduleId}, Rows Changes {rowsChanged}", this);
        }

        /// <summary>
        /// Subscribe a Virtual Machine to a Backup Schedule
        /// </summary>
        /// <param name="virtualMachineDbIds">The Database IDs of the Virtual Machines to add as Subscriber</param>
        /// <param name="backupScheduleId">The ID of the Backup Schedule that is being subscribed to</param>
        public void Subscribe(IEnumerable<string> virtualMachineDbIds, string backupScheduleId)
        {
            // Duplicate ids are dropped so the same subscription is not inserted twice in one
            // call; every id still runs its own insert.
            foreach (string id in virtualMachineDbIds.Distinct())
            {
                this.Subscribe(id, backupScheduleId);
            }
        }

        /// <summary>
        /// Unsubscribe a Virtual Machine from a Backup Schedule
        /// </summary>
        /// <param name="virtualMachineDbId">The Database ID of the Virtual Machine to remove as Subscriber</param>
        /// <param name="backupScheduleId">The ID of the Backup Schedule that is being unsubscribed to</param>
        public void Unsubscribe(string virtualMachineDbId, string backupScheduleId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.BackupScheduleFk.Name, Comparison.Equals, backupScheduleId);
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.VmFk.Name, Comparison.Equals, virtualMachineDbId);

            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                // Unsubscribing a machine that is not subscribed changes no rows and does not
                // raise.
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug($"Virtual Machine ID: {virtualMachineDbId} has been unsubscribed from Backup Schedule ID: {backupScheduleId}", this);
        }

        /// <summary>
        /// Unsubscribe Virtual Machine(s) from a Backup Schedule
        /// </summary>
        /// <param name="virtualMachineDbIds">The Database ID of the Virtual Machines to remove as Subscriber</param>
        /// <param name="backupScheduleId">The ID of the Backup Schedule that is being unsubscribed to</param>
        public void Unsubscribe(IEnumerable<string> virtualMachineDbIds, string backupScheduleId)
        {
            // Each pair is deleted by its own statement; duplicates are harmless because a repeat
            // delete matches no rows.
            List<string> vmIds = virtualMachineDbIds.ToList();
            for (int i = 0; i < vmIds.Count; i++)
            {
                this.Unsubscribe(vmIds[i], backupScheduleId);
            }
        }

        /// <summary>
        /// Deletes a Virtual Machine, related Backup Schedule subscriptions and setting
        /// </summary>
        /// <param name="virtualMachineDbId">The Database ID of the Virtual Machine</param>
        public void Delete(string virtualMachineDbId)
        {
            var protectedDataRepo = RepositoryProvider.GetRepository<IProtectedDatas>();
            // The protected data row is found through the machine record, so it is read and
            // deleted before the VirtualMachine row goes; once that row is gone the key id can no
            // longer be read.
            string virtualMachineEncyptionKey = GetEncryptionKeyOverrideProtected(virtualMachineDbId);
            if (!string.IsNullOrEmpty(virtualMachineEncyptionKey))
            {
                protectedDataRepo.Delete(virtualMachineEncyptionKey);
            }

            //build the query using our internal query builder
            IQueryBuilder deleteQueryBuilder = database.GetQueryBuilder();
            deleteQueryBuilder.QueryType = QueryType.Delete;
            deleteQueryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            deleteQueryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineDbId);

            string deleteQuery = deleteQueryBuilder.BuildQuery();
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = deleteQuery;
                // The machine row, its settings and its subscriptions are removed by three
                // separate statements on one command with no transaction shown, so a failure
                // partway leaves the later rows in place.
                command.ExecuteNonQuery();
                Context.Tracer.Debug($"Executed DELETE statement: {deleteQuery}", this);

                IQueryBuilder deleteSettingsQueryBuilder = database.GetQueryBuilder();
                deleteSettingsQueryBuilder.QueryType = QueryType.Delete;
                deleteSettingsQueryBuilder.SelectFromTable(Schema.VirtualMachineBackupSetting.TableName);
                deleteSettingsQueryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, virtualMachineDbId);

                string deleteSettingQuery = deleteSettingsQueryBuilder.BuildQuery();
                // One command object is reused; each step only swaps CommandText, since no
                // parameters are attached.
                command.CommandText = deleteSettingQuery;
                command.ExecuteNonQuery();

                IQueryBuilder deleteSubscribersQueryBuilder = database.GetQueryBuilder();
                deleteSubscribersQueryBuilder.QueryType = QueryType.Delete;
                deleteSubscribersQueryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);
                deleteSubscribersQueryBuilder.AddWhere(Schema.ScheduleSubscriber.VmFk.Name, Comparison.Equals, virtualMachineDbId);

                string deleteSubscribersQuery = deleteSubscribersQueryBuilder.BuildQuery();
                command.CommandText = deleteSubscribersQuery;
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug($"Virtual Machine ID: {virtualMachineDbId} has been deleted", this);
        }

        /// <summary>
        /// Deletes Virtual Machine, related Backup Schedule subscriptions and setting
        /// </summary>
        /// <param name="virtualMachineDbIds">The Database IDs of the Virtual Machines</param>
        public void Delete(IEnumerable<string> virtualMachineDbIds)
        {
            // Each id goes through the single-machine Delete, so its encryption key override is
            // removed first; there is no batching or shared transaction.
            foreach (var virtualMachineId in virtualMachineDbIds)
            {
                this.Delete(virtualMachineId);
            }
        }

        /// <summary>
        /// Deletes Virtual Machine, related Backup Schedule subscriptions and setting to a specific host
        /// </summary>
        /// <param name="hostId">The id of the host</param>
        public void DeleteByHostId(string hostId)
        {
            using (IDbCommand deleteCommand = Context.CreateCommand())
            {
                IDbDataParameter hostIdParameter = deleteCommand.CreateParameter();
                hostIdParameter.ParameterName = "@hostId";
                // A null hostId is sent as DBNull, and "HostFk = NULL" never holds in SQL, so
                // nothing is deleted rather than every host's machines.
                hostIdParameter.Value = (object)hostId ?? DBNull.Value;
                deleteCommand.Parameters.Add(hostIdParameter);

                // Each statement reads VirtualMachine rows by HostFk, so the VirtualMachine delete
                // has to come last; run it earlier and the subqueries match nothing, leaving the
                // protected data, settings and subscriptions in place.
                deleteCommand.CommandText = "Delete FROM ProtectedData Where ProtectedDataId IN (Select EncryptionKeyOverride FROM VirtualMachine WHERE HostFk = @hostId)";
                // ExecuteNonQuery runs inside the interpolated string, so these statements execute
                // as the trace messages are built; moving a call out of the message must keep it
                // running in this order.
                Tracer.Info($"Executed DELETE ProtectedData Changed: {deleteCommand.ExecuteNonQuery()}", this);

                // The rows are chosen by VmBackupSettingId, whereas Delete(string) picks settings
                // rows by the VmDatabaseId column.
                deleteCommand.CommandText = "Delete FROM VirtualMachineBackupSettings Where VmBackupSettingId IN (Select VirtualMachineId FROM VirtualMachine WHERE HostFk = @hostId)";
                Tracer.Info($"Executed DELETE VirtualMachineBackupSettings Changed: {deleteCommand.ExecuteNonQuery()}", this);

                deleteCommand.CommandText = "Delete FROM ScheduleSubscriber Where VmFk IN (Select VirtualMachineId FROM VirtualMachine WHERE HostFk = @hostId)";
                Tracer.Info($"Executed DELETE ScheduleSubscriber Changed: {deleteCommand.ExecuteNonQuery()}", this);

                deleteCommand.CommandText = "Delete FROM VirtualMachine WHERE HostFk = @hostId";
                Tracer.Info($"Executed DELETE VirtualMachine Changed: {deleteCommand.ExecuteNonQuery()}", this);
            }
        }

        /// <summary>
        /// Updates the primary backup location pool of a VM.
        /// </summary>
        /// <param name="virtualMachinesToUpdate">Contains ids of VMs that need to be updated</param>
        /// <param name="backupLocationPoolId">The new primary backup location id.</param>
        public void UpdatePrimaryBackupLocationPool(IEnumerable<string> virtualMachinesToUpdate, string backupLocationPoolId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddWhere(
                Schema.VirtualMachine.VirtualMachineDbId.Name,
                Comparison.In,
                string.Join(",", virtualMachinesToUpdate.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()));

            // PrimaryLocationIsDefault is cleared together with the pool FK, so an explicitly set
            // pool is never marked as the default one.
            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, backupLocationPoolId },
                { Schema.VirtualMachine.PrimaryLocationIsDefault.Name, false },
            };

            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug($"Related Virtual Machines have been updated with Backup Location Pool ID: {backupLocationPoolId}", this);
        }

        /// <summary>
        /// Updates the license key id of a vmbackup VM.
        /// </summary>
        /// <param name="virtualMachineId">the id of the virtual machine</param>
        /// <param name="licenseKeyId">the id of the license key.</param>
        public void UpdateLicenseKeyId(string virtualMachineId, string licenseKeyId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineId);

            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.VirtualMachine.LicenseKeyFk.Name, licenseKeyId },
                { Schema.VirtualMachine.LicenseLastUpdateDate.Name, DateTime.UtcNow },
            };

            bool result;
            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                int rows;
                // ExecuteNonQuery returns an int, so formatting it and parsing it back always
                // succeeds; result is true even when zero rows change, and the exception below is
                // never reached.
                result = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out rows);
            }

            if (result)
            {
                Context.Tracer.Debug("The related Virtual Machine has been updated with a new License Key ID", this);
            }
            else
            {
                Context.Tracer.Debug("Failed to update the related Virtual Machine with a License Key ID", this);
                throw new Exception(@"ALTERR_CONFIGREPOS_101|^|" + licenseKeyId);
            }
        }

        /// <summary>
        /// Updates a the license id of a Virtual Machine by the Host Id 
        /// </summary>
        /// <param name="hostId">The host id</param>
        /// <param name="licenseKeyId">the id of the license key.</param>
        /// <returns>If True; Updated</returns>
        public bool UpdateLicenseKeyIdByHostId(string hostId, string licenseKeyId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddWhere(Schema.VirtualMachine.HostFk.Name, Comparison.Equals, hostId);

            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.VirtualMachine.LicenseKeyFk.Name, licenseKeyId },
                { Schema.VirtualMachine.LicenseLastUpdateDate.Name, DateTime.UtcNow },
            };

            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                // True when at least one machine on the host changed; a host with no machines
                // returns false and does not throw.
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Updates a the license id of a Virtual Machine with Old License Key Association
        /// </summary>
        /// <param name="oldLicenseKeyId">the old id of the license key.</param>
        /// <param name="licenseKeyId">the new id of the license key.</param>
        /// <returns>If True; Updated</returns>
        public bool UpdateLicenseKeyIdByLicenseKey(string oldLicenseKeyId, string licenseKeyId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddWhere(Schema.VirtualMachine.LicenseKeyFk.Name, Comparison.Equals, oldLicenseKeyId);

            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.VirtualMachine.LicenseKeyFk.Name, licenseKeyId },
                { Schema.VirtualMachine.LicenseLastUpdateDate.Name, DateTime.UtcNow },
            };

            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                // Every machine holding the old key moves to the new one in a single statement;
                // false means none held it.
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Clears the license id of a virtual machine.
        /// </summary>
        /// <param name="licenseKeyId">the id of the license key.</param>
        public void ClearicenseKeyId(string licenseKeyId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            // The FK is set back to the same licenseKeyId it is matched on, so in effect only
            // LicenseLastUpdateDate changes.
            queryBuilder.AddWhere(Schema.VirtualMachine.LicenseKeyFk.Name, Comparison.Equals, licenseKeyId);

            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.VirtualMachine.LicenseKeyFk.Name, licenseKeyId },
                { Schema.VirtualMachine.LicenseLastUpdateDate.Name, DateTime.UtcNow },
            };

            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates the license key id of a vmbackup virtual machines.
        /// </summary>
        /// <param name="virtualMachineIds">Contains ids of Virtual Machines that need to be updated</param>
        /// <param name="licenseKeyId">the id of the license key to be updated to.</param>
        public void UpdateLicenseKeyId(List<string> virtualMachineIds, string licenseKeyId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.In, string.Join(",", virtualMachineIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()));

            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.VirtualMachine.LicenseKeyFk.Name, licenseKeyId },
                { Schema.VirtualMachine.LicenseLastUpdateDate.Name, DateTime.UtcNow },
            };

            bool result;
            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                int rows;
                // The parse always succeeds, so an empty id list or ids that match no row still
                // log success.
                result = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out rows);
            }

            if (result)
            {
                Context.Tracer.Debug("The related Virtual Machine has been updated with a new License Key ID", this);
            }
            else
            {
                Context.Tracer.Debug("Failed to update the related Virtual Machine with a License Key ID", this);
                throw new Exception(@"ALTERR_CONFIGREPOS_101|^|" + licenseKeyId);
            }
        }

        /// <summary>
        /// Updates the replication location pool of VMs to the given one.
        /// </summary>
        /// <param name="virtualMachinesToUpdate">contains ids of VMs that need to be updated</param>
        /// <param name="replicationLocationPoolId">the id of the replication backup location pool</param>
        private void UpdateReplicationLocationPool(IEnumerable<string> virtualMachinesToUpdate, string replicationLocationPoolId)
        {
            // The ids are materialised once, so the IN list and the expected count in the check
            // below come from the same sequence.
            List<string> idsToUpdate = virtualMachinesToUpdate.ToList();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddWhere(
                Schema.VirtualMachine.VirtualMachineDbId.Name,
                Comparison.In,
                string.Join(",", idsToUpdate.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()));

            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.VirtualMachine.ReplicationBackupLocationPoolFk.Name, replicationLocationPoolId },
            };

            bool success;
            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                int rows = command.ExecuteNonQuery();
                // Success needs the changed row count to equal the number of ids given, not just a
                // nonzero count; duplicate ids in the input, or ids with no row, make the counts
                // differ and raise ALTERR_CONFIGREPOS_100.
                success = rows == idsToUpdate.Count;

                if (!success)
                {
                    Context.Tracer.Debug($"Expected to update: {idsToUpdate.Count} but updated: {rows}", this);
                }
            }

            if (success)
            {
                Context.Tracer.Debug($"Related Virtual Machines have been updated with Replication Location Pool ID: {replicationLocationPoolId}", this);
            }
            else
            {
                Context.Tracer.Debug($"Failed to update related Virtual Machines with Replication Location Pool ID: {replicationLocationPoolId} - Command Failed", this);
                throw new Exception(@"ALTERR_CONFIGREPOS_100|^|" + replicationLocationPoolId);
            }
        }

        /// <summary>
        /// Updates the name of a virtual machine
        /// </summary>
        /// <param name="virtualMachineDatabaseId">The database Id of the virtual  machine to update name for</param>
        /// <param name="newVirtualMachineName">the new virtual machine name</param>
        public void UpdateVirtualMachineName(string virtualMachineDatabaseId, string newVirtualMachineName)
        {
            // An empty name is refused too, with the same ArgumentNullException that null raises.
            if (string.IsNullOrEmpty(newVirtualMachineName))
            {
                throw new ArgumentNullException(nameof(newVirtualMachineName));
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);

            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.VirtualMachine.VirtualMachineName.Name, newVirtualMachineName },
            };

            //apply the where clause
            queryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Like, virtualMachineDatabaseId);

            bool success;
            string query = queryBuilder.BuildQuery();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                // Any count above zero counts as success; zero rows matched raises
                // ALTERR_CONFIGREPOS_083 with the id and the name.
                success = command.ExecuteNonQuery() > 0;
            }

            if (success)
            {
                Context.Tracer.Debug($"The virtual machine name of: {virtualMachineDatabaseId} has been updated to: {newVirtualMachineName}", this);
            }
            else
            {
                Context.Tracer.Debug($"Failed to update the virtual machine name of: {virtualMachineDatabaseId} to: {newVirtualMachineName} - Command Failed", this);
                throw new Exception(@"ALTERR_CONFIGREPOS_083|^|" + virtualMachineDatabaseId + "|^|" + newVirtualMachineName);
            }
        }

        /// <summary>
        /// Inserts or updates the <see cref="VirtualMachineBackupSetting"/> values related to backup retention.
        /// </summary>
        /// <param name="virtualMachinesToUpdate">List of VM ids to update or insert</param>
        /// <param name="retentionDaysToUpdate">Retention days to update</param>
        /// <param name="secondaryRetentionDaysToUpdate">Secondary retention days to update.</param>
        /// <param name="archivalPolicyToUpdate">The GFS archival policy to update</param>
        /// <param name="gfsArchiveWeekly">Settings to manage how many backups you want on your storage location based on time.</param>
        /// <param name="gfsArchiveMonthly">Settings to manage how many backups you want on your storage location based on time.</param>
        /// <param name="gfsArchiveYearly">Settings to manage how many backups you want on your storage location based on time.</param>
        public void UpsertBackupRetentionSettings(
            List<string> virtualMachinesToUpdate,
            int retentionDaysToUpdate,
            int secondaryRetentionDaysToUpdate,
            GfsArchivalPolicy archivalPolicyToUpdate,
            int gfsArchiveWeekly = 0,
            int gfsArchiveMonthly = 0,
            int gfsArchiveYearly = 0)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachineBackupSetting.TableName);

            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.VirtualMachineBackupSetting.RetentionDays.Name, retentionDaysToUpdate },
                { Schema.VirtualMachineBackupSetting.SecondaryRetentionDays.Name, secondaryRetentionDaysToUpdate },
                { Schema.VirtualMachineBackupSetting.GfsArchivalPolicy.Name, archivalPolicyToUpdate },
            };

            // Each GFS count is written only when above zero, so passing 0 (the default) keeps the
            // stored value rather than clearing it.
            if (gfsArchiveWeekly > 0)
            {
                queryBuilder.Updates.Add(Schema.VirtualMachineBackupSetting.GfsArchiveWeekly.Name, gfsArchiveWeekly);
            }

            if (gfsArchiveMonthly > 0)
            {
                queryBuilder.Updates.Add(Schema.VirtualMachineBackupSetting.GfsArchiveMonthly.Name, gfsArchiveMonthly);
            }

            if (gfsArchiveYearly > 0)
            {
                queryBuilder.Updates.Add(Schema.VirtualMachineBackupSetting.GfsArchiveYearly.Name, gfsArchiveYearly);
            }

            // Despite the name, only an UPDATE runs; VMs with no settings row gain none, and when
            // none of the ids have a row the call throws ALTERR_CONFIGREPOS_084.
            queryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.In, string.Join(",", virtualMachinesToUpdate.Select(x => "'" + x.ToString(CultureInfo.InvariantCulture).Replace("'", "''") + "'")));

            string query = queryBuilder.BuildQuery();

            bool success;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                // A nonzero count is enough; it does not check that every listed VM was updated.
                success = command.ExecuteNonQuery() > 0;
            }

            if (success)
            {
                Context.Tracer.Debug("Backup retention settings have been upserted", this);
            }
            else
            {
                Context.Tracer.Debug("Backup retention settings could not upserted - Command Failed", this);
                throw new Exception(@"ALTERR_CONFIGREPOS_084");
            }
        }
    }
}
