/*
 * Reads virtual machine configuration rows and shapes them into objects, for a repository built on
 * Repository<VirtualMachineBase>. Get builds one select over the virtual machine table,
 * left-joined to its backup settings and inner-joined to its host. It runs each returned row
 * through Map, MapEncryptionKeyOverride, MapBackupSetting and MapBackupLocationPools, all writing
 * onto one object. Map must run first because it fills ID and BackupSettings.ID, which the later
 * steps key on; encryption keys and pools come from other repositories obtained through
 * RepositoryProvider. The static dictionary builders go the other way, turning objects into
 * column-name/value pairs with the machine type stored as its integer value.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VirtualMachine = Lannoto.Providers.Config.Helpers.Schema.VirtualMachine;
using Host = Lannoto.Providers.Config.Helpers.Schema.Host;

namespace Lannoto.Providers.Config.Repositories
{
    public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead
    {
        /// <summary>
        /// Query builder and value parser used by every mapper and by Get; the base class supplies
        /// Context and RepositoryProvider.
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        /// A null database is rejected at once, since every mapper and Get dereference it; context
        /// and repositoryProvider go to the base class without a check here.
        /// </summary>
        public VirtualMachines(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            this.database = database;
        }

        /// <summary>
        /// Fills the core machine fields from one joined row. HostLabel is read from the host
        /// table, so the record must come from a query that joins Host, as Get does.
        /// </summary>
        protected override void Map(IDataRecord record, VirtualMachineBase virtualMachine)
        {
            virtualMachine.ID = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineDbId.Name]);
            virtualMachine.HostId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.HostFk.Name]);
            virtualMachine.LicenseId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.LicenseKeyFk.Name]);
            // A NULL column leaves the date empty; otherwise a typed read is tried first and a
            // text read second.
            if (record[Schema.VirtualMachine.LicenseLastUpdateDate.Name] != DBNull.Value)
            {
                try
                {
                    virtualMachine.LicenseLastUpdateDate = database.ParseDataRowMember<DateTime>(record[Schema.VirtualMachine.LicenseLastUpdateDate.Name]);
                }
                catch (Exception)
                {
                    // Reached when the column does not convert straight to DateTime. The value is
                    // then re-read as a string and matched against a fixed pattern:
                    // year-month-day, then hour-minute-second, with hyphens also inside the time
                    // part. Text that fails the pattern yields null rather than an exception.
                    DateTime parsed;
                    // AssumeUniversal treats the text as UTC, and because AdjustToUniversal is not
                    // given, the parsed value comes back converted to local time.
                    if (DateTime.TryParseExact(database.ParseDataRowMember<string>(record[Schema.VirtualMachine.LicenseLastUpdateDate.Name]), "yyyy-MM-dd HH-mm-ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.AssumeUniversal, out parsed))
                    {
                        virtualMachine.LicenseLastUpdateDate = parsed;
                    }
                    else
                    {
                        virtualMachine.LicenseLastUpdateDate = null;
                    }
                }
            }
            else
            {
                virtualMachine.LicenseLastUpdateDate = null;
            }

            virtualMachine.HostLabel = database.ParseDataRowMember<string>(record[Schema.Host.HostLabel.Name]);
            virtualMachine.VirtualMachineName = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineName.Name]);
            virtualMachine.VirtualMachineSystemId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineSystemId.Name]);
            virtualMachine.LastKnowNodeCache = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.LastKnowNodeCache.Name]);
            // Enum.Parse ignores case here and also accepts numeric text. If the integer written
            // by MapVirtualMachineValues is read back as "2", it gives the member whose value is
            // 2. Text that is neither a member name nor a number throws and aborts the whole read.
            virtualMachine.VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineType.Name]), true);
            // Copies the machine ID into the existing BackupSettings object. MapBackupSetting only
            // runs when this ID is non-empty, so Map must come before it.
            virtualMachine.BackupSettings.ID = virtualMachine.ID;
            // In Get, MapBackupLocationPools later replaces this value with the ID of the primary
            // pool it looks up.
            virtualMachine.PrimaryBackupLocationId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name]);
        }

        /// <summary>
        /// Turns the comma-separated SecondaryPoolIds column into a list and drops empty pieces, so
        /// "a,,b" gives [a, b] and an empty string gives an empty list. The column name is a
        /// literal alias rather than a Schema constant, so the record must come from a query that
        /// produces that alias.
        /// </summary>
        private void MapSecondaryBackupLocations(IDataRecord reader, VirtualMachineBase virtualMachine)
        {
            virtualMachine.SecondaryBackupLocationsIds = database.ParseDataRowMember<string>(reader["SecondaryPoolIds"]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Discovery mapping that reads only the identifiers and the machine type. It reads no host
        /// label, license date or settings, so it does not need the host join.
        /// </summary>
        protected void Map(IDataRecord record, VirtualMachineDiscoveryIdentifier virtualMachine)
        {
            virtualMachine.ID = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineDbId.Name]);
            virtualMachine.HostId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.HostFk.Name]);
            virtualMachine.LicenseId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.LicenseKeyFk.Name]);
            virtualMachine.VirtualMachineSystemId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineSystemId.Name]);
            virtualMachine.VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineType.Name]), true);
        }

        /// <summary>
        /// Same fields as the discovery mapping plus the machine name. It skips the license date,
        /// host label, settings, pools and keys.
        /// </summary>
        protected void MapBasicDetailsOnly(IDataRecord record, Vmb.SharedContracts.Data.Config.VirtualMachine virtualMachine)
        {
            virtualMachine.ID = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineDbId.Name]);
            virtualMachine.HostId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.HostFk.Name]);
            virtualMachine.LicenseId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.LicenseKeyFk.Name]);
            virtualMachine.VirtualMachineName = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineName.Name]);
            virtualMachine.VirtualMachineSystemId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineSystemId.Name]);
            virtualMachine.VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineType.Name]), true);
        }

        /// <summary>
        /// Fills pool data through the IBackupLocationPools repository. The lookups are keyed on
        /// virtualMachine.ID rather than on the record, so Map must already have set the ID. Each
        /// call issues its own repository lookups.
        /// </summary>
        private void MapBackupLocationPools(IDataRecord record, Vmb.SharedContracts.Data.Config.VirtualMachine virtualMachine)
        {
            IBackupLocationPools backupLocationPoolRepository = RepositoryProvider.GetRepository<IBackupLocationPools>();
            // The primary lookup is skipped once a pool is set, so across repeated calls for the
            // same object only the first non-null result is fetched.
            if (virtualMachine.PrimaryRepositoryPool == null)
            {
                virtualMachine.PrimaryRepositoryPool = backupLocationPoolRepository.GetPrimaryByVirtualMachineDbId(virtualMachine.ID);
            }

            // Overwrites the ID read by Map; a machine with no primary pool ends with a null
            // PrimaryBackupLocationId.
            virtualMachine.PrimaryBackupLocationId = virtualMachine.PrimaryRepositoryPool?.ID;
            virtualMachine.SecondaryRepositoryPools = backupLocationPoolRepository.GetOffsiteByVirtualMachineDbId(virtualMachine.ID).ToList();
            if (virtualMachine.SecondaryRepositoryPools != null)
            {
                // Secondary IDs are projected from the offsite pools in the order the repository
                // returned them.
                virtualMachine.SecondaryBackupLocationsIds = virtualMachine.SecondaryRepositoryPools.Select(s => s.ID).ToList();
            }

            // The replication pool is fetched separately from the primary and offsite lookups.
            virtualMachine.ReplicationRepositoryPool = backupLocationPoolRepository.GetByVirtualMachineDbIdReplication(virtualMachine.ID);
        }

        private void MapEncryptionKeyOverride(IDataRecord record, VirtualMachineBase virtualMachine)
        {
            // The column holds an identifier of a protected-data entry, not the key itself; the
            // key is resolved through IProtectedDatas.
            string encryptionKeyOverrideId = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.EncryptionKeyOverride.Name]);
            IProtectedDatas protectedData = RepositoryProvider.GetRepository<IProtectedDatas>();
            // A null or empty identifier leaves EncryptionKeyOverride as it was; nothing is
            // cleared here.
            if (!string.IsNullOrEmpty(encryptionKeyOverrideId))
            {
                virtualMachine.EncryptionKeyOverride = protectedData.GetValue(encryptionKeyOverrideId).Value;
            }
        }

        private void MapBackupSetting(IDataRecord record, VirtualMachineBase virtualMachine)
        {
            // Skipped when the settings have no ID or the machine has no settings row, leaving
            // the existing BackupSettings object untouched.
            if (virtualMachine.BackupSettings != null && !string.IsNullOrEmpty(virtualMachine.BackupSettings.ID)
                && record[Schema.VirtualMachineBackupSetting.VmDatabaseId.Name] != DBNull.Value)
            {
                // A fresh settings object supplies the fallback for every nullable column below,
                // so defaults follow the initial values of VirtualMachineBackupSettings.
                var defaultValues = new VirtualMachineBackupSettings {};
                // A missing or non-latest format aborts the mapping with
                // BackupFormatNotSupportedException. Get then throws for that machine instead of
                // returning partial settings.
                if (record[Schema.VirtualMachineBackupSetting.BackupVersionFormat.Name] == DBNull.Value
                    || database.ParseDataRowMember<Vmb.SharedContracts.Data.BackupData.BackupVersionFormat>(record[Schema.VirtualMachineBackupSetting.BackupVersionFormat.Name], true) != BackupVersionFormatMapper.LatestBackupVersionFormat)
                {
                    throw new BackupFormatNotSupportedException("BackupVersionFormat null or not latest");
                }

                // Parsed a second time; the check above already guarantees it equals the latest
                // format.
                var backupVersionFormat = database.ParseDataRowMember<Vmb.SharedContracts.Data.BackupData.BackupVersionFormat>(record[Schema.VirtualMachineBackupSetting.BackupVersionFormat.Name], true);
                // Flag columns are stored as integers. The stored value, or the default converted
                // to 0 or 1, goes through Convert.ToBoolean, where 0 is false and any other
                // number, such as 1 or 2, is true.
                var dedupEnabled = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.DedupEnabled.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.DedupEnabled.Name]) : Convert.ToInt32(defaultValues.DedupEnabled));
                var cdpMaxFrequencyEnum = record[Schema.VirtualMachineBackupSetting.CdpFrequency.Name] != DBNull.Value ? database.ParseDataRowMember<Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency>(record[Schema.VirtualMachineBackupSetting.CdpFrequency.Name], true) : defaultValues.CdpFrequency;
                // A stored number that matches no CdpMaxFrequency member is replaced by the
                // default rather than kept as an undefined enum value.
                if (!Enum.IsDefined(typeof(Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency), cdpMaxFrequencyEnum))
                {
                    cdpMaxFrequencyEnum = defaultValues.CdpFrequency;
                }

                // Replaces the whole BackupSettings object, so the ID set by Map is superseded by
                // the settings row's VmDatabaseId, which the join makes equal to it.
                // SecondaryRetentionIsImmutable, LastAttemptedTemplateAssignmentDate, the three
                // GFS counts and ReplicationTargetHostId are read without a DBNull check, so their
                // NULL handling rests on ParseDataRowMember. ExcludedVirtualDiskList splits on '|'
                // without removing empty entries: "a|b" gives [a, b], while an empty string gives
                // a list holding one empty string.
                virtualMachine.BackupSettings = new VirtualMachineBackupSettings
                {
                    ID = database.ParseDataRowMember<string>(record[Schema.VirtualMachineBackupSetting.VmDatabaseId.Name]),
                    ReverseDeltaResetCount = record[Schema.VirtualMachineBackupSetting.ReverseDeltaResetCount.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.ReverseDeltaResetCount.Name]) : defaultValues.ReverseDeltaResetCount,
                    ReverseDelta = record[Schema.VirtualMachineBackupSetting.ReverseDelta.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.ReverseDelta.Name]) : defaultValues.ReverseDelta,
                    UseCompression = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.UseCompression.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.UseCompression.Name]) : Convert.ToInt32(defaultValues.UseCompression)),
                    UseEncryption = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.UseEncryption.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.UseEncryption.Name]) : Convert.ToInt32(defaultValues.UseEncryption)),
                    BackupIsos = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.BackupIsos.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.BackupIsos.Name]) : Convert.ToInt32(defaultValues.BackupIsos)),
                    FailOnIsos = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.FailOnIsos.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.FailOnIsos.Name]) : Convert.ToInt32(defaultValues.FailOnIsos)),
                    SkipVss = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.SkipVss.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.SkipVss.Name]) : Convert.ToInt32(defaultValues.SkipVss)),
                    TruncateLogs = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.TruncateLogs.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.TruncateLogs.Name]) : Convert.ToInt32(defaultValues.TruncateLogs)),
                    VssAgentStatus = record[Schema.VirtualMachineBackupSetting.VssAgentStatus.Name] != DBNull.Value ? database.ParseDataRowMember<VssAgentStatus>(record[Schema.VirtualMachineBackupSetting.VssAgentStatus.Name], true) : defaultValues.VssAgentStatus,
                    RetentionDays = record[Schema.VirtualMachineBackupSetting.RetentionDays.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.RetentionDays.Name]) : defaultValues.RetentionDays,
                    SecondaryRetentionDays = record[Schema.VirtualMachineBackupSetting.SecondaryRetentionDays.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.SecondaryRetentionDays.Name]) : defaultValues.SecondaryRetentionDays,
                    SecondaryRetentionIsImmutable = database.ParseDataRowMember<bool>(record[Schema.VirtualMachineBackupSetting.SecondaryRetentionIsImmutable.Name]),
                    ExcludedVirtualDiskList = record[Schema.VirtualMachineBackupSetting.ExcludedVirtualDiskList.Name] != DBNull.Value ? database.ParseDataRowMember<string>(record[Schema.VirtualMachineBackupSetting.ExcludedVirtualDiskList.Name]).Split('|').ToList() : defaultValues.ExcludedVirtualDiskList,
                    CbtEnabled = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.CbtEnabled.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.CbtEnabled.Name]) : Convert.ToInt32(defaultValues.CbtEnabled)),
                    AutoEnableCbt = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.AutoEnableCbt.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.AutoEnableCbt.Name]) : Convert.ToInt32(defaultValues.AutoEnableCbt)),
                    BackupVersionFormat = backupVersionFormat,
                    DedupEnabled = dedupEnabled,
                    CmcConfigurationTemplateStatus = record[Schema.VirtualMachineBackupSetting.CmcConfigurationTemplateStatus.Name] != DBNull.Value ? database.ParseDataRowMember<TemplateAppliedStatus>(record[Schema.VirtualMachineBackupSetting.CmcConfigurationTemplateStatus.Name], true) : defaultValues.CmcConfigurationTemplateStatus,
                    CmcConfigurationTemplateVersionGuid = record[Schema.VirtualMachineBackupSetting.CmcConfigurationTemplateVersionGuid.Name] != DBNull.Value ? database.ParseDataRowMember<string>(record[Schema.VirtualMachineBackupSetting.CmcConfigurationTemplateVersionGuid.Name]) : defaultValues.CmcConfigurationTemplateVersionGuid,
                    LastAttemptedTemplateAssignmentDate = database.ParseDataRowMember<DateTime?>(record[Schema.VirtualMachineBackupSetting.LastAttemptedTemplateAssignmentDate.Name]),
                    DataVerificationEnabled = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.DataVerificationEnabled.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.DataVerificationEnabled.Name]) : Convert.ToInt32(defaultValues.DataVerificationEnabled)),
                    CdpEnabled = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.CdpEnabled.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.CdpEnabled.Name]) : Convert.ToInt32(defaultValues.CdpEnabled)),
                    CdpFrequency = cdpMaxFrequencyEnum,
                    CdpAppConsistency = record[Schema.VirtualMachineBackupSetting.CdpAppConsistency.Name] != DBNull.Value ? database.ParseDataRowMember<Vmb.SharedContracts.Data.Cdp.CdpAppConsistency>(record[Schema.VirtualMachineBackupSetting.CdpAppConsistency.Name], true) : defaultValues.CdpAppConsistency,
                    GfsArchivalPolicy = record[Schema.VirtualMachineBackupSetting.GfsArchivalPolicy.Name] != DBNull.Value ? database.ParseDataRowMember<Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy>(record[Schema.VirtualMachineBackupSetting.GfsArchivalPolicy.Name], true) : defaultValues.GfsArchivalPolicy,
                    GfsArchiveWeekly = database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.GfsArchiveWeekly.Name]),
                    GfsArchiveMonthly = database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.GfsArchiveMonthly.Name]),
                    GfsArchiveYearly = database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.GfsArchiveYearly.Name]),

                    //Replication
                    ReplicationEnabled = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.ReplicationEnabled.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.ReplicationEnabled.Name]) : Convert.ToInt32(defaultValues.ReplicationEnabled)),
                    ReplicationActive = Convert.ToBoolean(record[Schema.VirtualMachineBackupSetting.ReplicationActive.Name] != DBNull.Value ? database.ParseDataRowMember<int>(record[Schema.VirtualMachineBackupSetting.ReplicationActive.Name]) : Convert.ToInt32(defaultValues.ReplicationActive)),
                    ReplicationTargetHostId = database.ParseDataRowMember<string>(record[Schema.VirtualMachineBackupSetting.ReplicationTargetHostId.Name]),
                };
            }
        }

        /// <summary>
        /// Builds column-name/value pairs for a virtual machine row. VirtualMachineId fills the
        /// database ID column, and the type is stored as its integer value, which Map later reads
        /// back through Enum.Parse.
        /// </summary>
        private static Dictionary<string, object> MapVirtualMachineValues(VirtualMachineDei virtualMachine)
        {
            return new Dictionary<string, object>
                {
                    { Schema.VirtualMachine.VirtualMachineDbId.Name, virtualMachine.VirtualMachineId},
                    { Schema.VirtualMachine.VirtualMachineSystemId.Name, virtualMachine.VirtualMachineSystemId},
                    { Schema.VirtualMachine.HostFk.Name, virtualMachine.HostId},
                    { Schema.VirtualMachine.LicenseKeyFk.Name, virtualMachine.LicenseId},
                    { Schema.VirtualMachine.LicenseLastUpdateDate.Name, virtualMachine.LicenseLastUpdateDate},
                    { Schema.VirtualMachine.VirtualMachineName.Name, virtualMachine.VirtualMachineName},
                    { Schema.VirtualMachine.VirtualMachineType.Name, (int)virtualMachine.VirtualMachineType},
                    { Schema.VirtualMachine.LastKnowNodeCache.Name, virtualMachine.LastKnowNodeCache},
                };
        }

        /// <summary>
        /// Builds the pair of foreign keys that links one machine to one backup schedule in the
        /// schedule subscriber table.
        /// </summary>
        private static Dictionary<string, object> MapVirtualMachineSubscriberValues(string virtualMachineDbId, string backupScheduleId)
        {
            return new Dictionary<string, object>
                {
                    { Schema.ScheduleSubscriber.BackupScheduleFk.Name, backupScheduleId},
                    { Schema.ScheduleSubscriber.VmFk.Name, virtualMachineDbId},
                };
        }

        /// <summary>
        /// Loads one machine with its settings, encryption key override and backup location pools,
        /// or returns null when no row matches.
        /// </summary>
        public Vmb.SharedContracts.Data.Config.VirtualMachine Get(string virtualMachineDbId, bool includeRemovedHosts = false)
        {
            var virtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine();
            var selectVmQueryBuilder = database.GetQueryBuilder();
            selectVmQueryBuilder.QueryType = QueryType.Select;
            selectVmQueryBuilder.SelectAllColumns();
            selectVmQueryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            // The left join keeps machines that have no settings row. Their settings columns come
            // back NULL, and MapBackupSetting then leaves the existing BackupSettings in place.
            selectVmQueryBuilder.AddJoin(JoinType.LeftJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name);
            // The inner join supplies HostLabel to Map. It also drops a machine whose host row is
            // missing, so Get returns null for it.
            selectVmQueryBuilder.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name);
            selectVmQueryBuilder.AddOrderBy(Schema.VirtualMachine.VirtualMachineName.Name, Sorting.Ascending);
            selectVmQueryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineDbId);
            // Unless removed hosts are wanted, the host's Removed flag must be NULL or false; a
            // machine on a host marked removed is then treated as not found.
            if (!includeRemovedHosts)
            {
                var removeCondition = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                removeCondition.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.Equals, false);
                selectVmQueryBuilder.AddWhere(removeCondition);
            }

            string query = selectVmQueryBuilder.BuildQuery("Get");
            // The command comes from the base class context; both the command and the reader are
            // disposed when the read ends.
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;

                using (IDataReader reader = command.ExecuteReader())
                {
                    // Every row is mapped onto the same object, so if several rows came back, each
                    // would overwrite the values of the one before. The call order matters: Map
                    // sets ID and BackupSettings.ID before the settings and pool steps that depend
                    // on them.
                    while (reader.Read())
                    {
                        Map(reader, virtualMachine);
                        MapEncryptionKeyOverride(reader, virtualMachine);
                        MapBackupSetting(reader, virtualMachine);
                        MapBackupLocationPools(reader, virtualMachine);
                    }
                }
            }

            // An ID still null or empty after the loop means no row was mapped, so null is
            // returned instead of an empty object.
            if (string.IsNullOrEmpty(virtualMachine.ID))
            {
                virtualMachine = null;
            }

            return virtualMachine;
        }
    }
}
