/*
 * Turns backup-account, physical-server and endpoint-agent objects into DatabaseInstruction
 * records that describe row creates, updates and deletes against named tables. Every method is a
 * static extension that builds one new instruction, filling ActionType, Table, Values and, in most
 * methods, PrimaryKeys. Create mappings write every column of the object. Update mappings take a
 * current and a previous snapshot and mostly emit only the columns whose values differ, though a
 * few columns are written every time. Delete mappings carry only the key. Non-string values become
 * strings: flags and most status values turn into integer text, and times go through
 * DateTimeMapper.ToCmcTimeStamp.
 */
using System;
using System.Collections.Generic;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.BaasApi;
using WelleRix.Contracts.Dto.EndpointApi;
using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace WelleRix.Sdk.Mappers
{
    /// <summary>
    /// Holds no fields, so each mapping reads only its arguments and returns a freshly built
    /// instruction with its own lists. Nothing from one call carries into the next, and the methods
    /// can be called in any order.
    /// </summary>
    public static class DeltaMapper
    {
        /// <summary>
        /// Builds a Create instruction for the baas_account table, keyed by the account Id. The Id
        /// goes only into PrimaryKeys and is not repeated among Values; the endpoint_agent Create
        /// mapping, by contrast, writes Id in both places. A null account throws
        /// NullReferenceException as soon as the initializer reads Id.
        /// </summary>
        public static DatabaseInstruction ToAddDatabaseInstruction(this BaasAccount baasAccount)
        {
            // The six value columns follow the same order as the comparisons in the baas_account
            // Update mapping, which keeps the two easy to line up. A column added here but not
            // there would be stored on creation and never refreshed afterwards. AccountType is
            // written through Convert.ToInt32, so the column holds its integer form; an underlying
            // value of 2 is stored as "2", not as a name.
            var addDatabaseInstruction = new DatabaseInstruction()
            {
                ActionType = ActionType.Create,
                Table = "baas_account",
                PrimaryKeys = new List<string>
                {
                    baasAccount.Id
                },
                Values = new List<KeyValuePair<string,string>>
                {
                    new KeyValuePair<string, string>("EntityId", baasAccount.EntityId),
                    new KeyValuePair<string, string>("OffsiteServerId", baasAccount.OffsiteServerId),
                    new KeyValuePair<string, string>("GrantedToEntityId", baasAccount.GrantedToEntityId),
                    new KeyValuePair<string, string>("AccountType", Convert.ToInt32(baasAccount.AccountType).ToString()),
                    new KeyValuePair<string, string>("DisplayName", baasAccount.DisplayName),
                    new KeyValuePair<string, string>("Username", baasAccount.Username)
                }
            };
            // Each call creates new PrimaryKeys and Values lists, so a caller can append to this
            // instruction without affecting any other instruction.
            return addDatabaseInstruction;
        }

        /// <summary>
        /// Builds a Create instruction for the virtual_machine table from a physical-server
        /// summary, writing all 58 backup, offsite-copy, license and location columns. PrimaryKeys
        /// is not assigned here, unlike in the baas_account and endpoint_agent Create mappings. Two
        /// column names differ from the properties they read: LastAttemptedBackupTotalVmSourceSize
        /// takes LastAttemptedBackupTotalSourceSize, and LastBackupTotalVmSourceSize takes
        /// LastBackupTotalSourceSize. The Update mapping uses the same pairing, so a rename on
        /// either side must change both methods.
        /// </summary>
        public static DatabaseInstruction ToAddDatabaseInstruction(this PhysicalServerSummary physicalServerSummary)
        {
            // Values are converted by kind. String properties such as job ids, Tz values and
            // license keys pass through as they are. The flag properties go through
            // Convert.ToInt32, which for a bool gives "1" for true and "0" for false. The two
            // result enums are cast to int before ToString. Each time column is formatted by
            // DateTimeMapper.ToCmcTimeStamp, while its separate Offset column and every duration
            // and size column use plain ToString.
            var addDatabaseInstruction = new DatabaseInstruction()
            {
                ActionType = ActionType.Create,
                Table = "virtual_machine",
                Values = new List<KeyValuePair<string,string>>
                {
                    new KeyValuePair<string, string>("LastBackupJobId", physicalServerSummary.LastBackupJobId),
                    new KeyValuePair<string, string>("LastBackupResult", ((int)physicalServerSummary.LastBackupResult).ToString()),
                    new KeyValuePair<string, string>("LastBackupHasWarnings", Convert.ToInt32(physicalServerSummary.LastBackupHasWarnings).ToString()),
                    new KeyValuePair<string, string>("Configured", Convert.ToInt32(physicalServerSummary.Configured).ToString()),
                    new KeyValuePair<string, string>("LastAttemptedBackupDuration", physicalServerSummary.LastAttemptedBackupDuration.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedBackupOriginalTransferSize", physicalServerSummary.LastAttemptedBackupOriginalTransferSize.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedBackupProcessedTransferSize", physicalServerSummary.LastAttemptedBackupProcessedTransferSize.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedBackupTime", DateTimeMapper.ToCmcTimeStamp(physicalServerSummary.LastAttemptedBackupTime)),
                    new KeyValuePair<string, string>("LastAttemptedBackupTimeOffset", physicalServerSummary.LastAttemptedBackupTimeOffset.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedBackupTimeTz", physicalServerSummary.LastAttemptedBackupTimeTz),
                    new KeyValuePair<string, string>("LastAttemptedBackupTotalLatestSize", physicalServerSummary.LastAttemptedBackupTotalLatestSize.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedBackupTotalVmSourceSize", physicalServerSummary.LastAttemptedBackupTotalSourceSize.ToString()),
                    new KeyValuePair<string, string>("LastBackupDuration", physicalServerSummary.LastBackupDuration.ToString()),
                    new KeyValuePair<string, string>("LastBackupOriginalTransferSize", physicalServerSummary.LastBackupOriginalTransferSize.ToString()),
                    new KeyValuePair<string, string>("LastBackupProcessedTransferSize", physicalServerSummary.LastBackupProcessedTransferSize.ToString()),
                    new KeyValuePair<string, string>("LastBackupScheduleTime", DateTimeMapper.ToCmcTimeStamp(physicalServerSummary.LastBackupScheduleTime)),
                    new KeyValuePair<string, string>("LastBackupScheduleTimeOffset", physicalServerSummary.LastBackupScheduleTimeOffset.ToString()),
                    new KeyValuePair<string, string>("LastBackupScheduleTimeTz", physicalServerSummary.LastBackupScheduleTimeTz),
                    new KeyValuePair<string, string>("LastBackupTime", DateTimeMapper.ToCmcTimeStamp(physicalServerSummary.LastBackupTime)),
                    new KeyValuePair<string, string>("LastBackupTimeOffset", physicalServerSummary.LastBackupTimeOffset.ToString()),
                    new KeyValuePair<string, string>("LastBackupTimeTz", physicalServerSummary.LastBackupTimeTz),
                    new KeyValuePair<string, string>("LastBackupTotalLatestSize", physicalServerSummary.LastBackupTotalLatestSize.ToString()),
                    new KeyValuePair<string, string>("LastBackupTotalVmSourceSize", physicalServerSummary.LastBackupTotalSourceSize.ToString()),
                    new KeyValuePair<string, string>("NextBackupTime", DateTimeMapper.ToCmcTimeStamp(physicalServerSummary.NextBackupTime)),
                    new KeyValuePair<string, string>("NextBackupTimeOffset", physicalServerSummary.NextBackupTimeOffset.ToString()),
                    new KeyValuePair<string, string>("NextBackupTimeTz", physicalServerSummary.NextBackupTimeTz),
                    new KeyValuePair<string, string>("TotalBackupSize", physicalServerSummary.TotalBackupSize.ToString()),
                    new KeyValuePair<string, string>("HasBackupLocation", Convert.ToInt32(physicalServerSummary.HasBackupLocation).ToString()),
                    new KeyValuePair<string, string>("SubscriptionLicenseValid", Convert.ToInt32(physicalServerSummary.SubscriptionLicenseValid).ToString()),
                    new KeyValuePair<string, string>("LicenseKeyId", physicalServerSummary.LicenseKeyId),
                    new KeyValuePair<string, string>("SignedLicenseKey", physicalServerSummary.SignedLicenseKey),
                    new KeyValuePair<string, string>("LastOffsiteCopyJobId", physicalServerSummary.LastOffsiteCopyJobId),
                    new KeyValuePair<string, string>("LastOffsiteCopyResult", ((int)physicalServerSummary.LastOffsiteCopyResult).ToString()),
                    new KeyValuePair<string, string>("LastOffsiteCopyHasWarnings", Convert.ToInt32(physicalServerSummary.LastOffsiteCopyHasWarnings).ToString()),
                    new KeyValuePair<string, string>("LastAttemptedOffsiteCopyDuration", physicalServerSummary.LastAttemptedOffsiteCopyDuration.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedOffsiteCopyProcessedTransferSize", physicalServerSummary.LastAttemptedOffsiteCopyProcessedTransferSize.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTime", DateTimeMapper.ToCmcTimeStamp(physicalServerSummary.LastAttemptedOffsiteCopyTime)),
                    new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTimeTz", physicalServerSummary.LastAttemptedOffsiteCopyTimeTz),
                    new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTimeOffset", physicalServerSummary.LastAttemptedOffsiteCopyTimeOffset.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTotalLatestSize", physicalServerSummary.LastAttemptedOffsiteCopyTotalLatestSize.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTotalVmSourceSize", physicalServerSummary.LastAttemptedOffsiteCopyTotalVmSourceSize.ToString()),
                    new KeyValuePair<string, string>("LastAttemptedOffsiteCopyOriginalTransferSize", physicalServerSummary.LastAttemptedOffsiteCopyOriginalTransferSize.ToString()),
                    new KeyValuePair<string, string>("LastOffsiteCopyTime", DateTimeMapper.ToCmcTimeStamp(physicalServerSummary.LastOffsiteCopyTime)),
                    new KeyValuePair<string, string>("LastOffsiteCopyTimeTz", physicalServerSummary.LastOffsiteCopyTimeTz),
                    new KeyValuePair<string, string>("LastOffsiteCopyTimeOffset", physicalServerSummary.LastOffsiteCopyTimeOffset.ToString()),
                    new KeyValuePair<string, string>("LastOffsiteCopyScheduleTime", DateTimeMapper.ToCmcTimeStamp(physicalServerSummary.LastOffsiteCopyScheduleTime)),
                    new KeyValuePair<string, string>("LastOffsiteCopyScheduleTimeTz", physicalServerSummary.LastOffsiteCopyScheduleTimeTz),
                    new KeyValuePair<string, string>("LastOffsiteCopyScheduleTimeOffset", physicalServerSummary.LastOffsiteCopyScheduleTimeOffset.ToString()),
                    new KeyValuePair<string, string>("LastOffsiteCopyOriginalTransferSize", physicalServerSummary.LastOffsiteCopyOriginalTransferSize.ToString()),
                    new KeyValuePair<string, string>("LastOffsiteCopyProcessedTransferSize", physicalServerSummary.LastOffsiteCopyProcessedTransferSize.ToString()),
                    new KeyValuePair<string, string>("LastOffsiteCopyDuration", physicalServerSummary.LastOffsiteCopyDuration.ToString()),
                    new KeyValuePair<string, string>("LastOffsiteCopyTotalVmSourceSize", physicalServerSummary.LastOffsiteCopyTotalVmSourceSize.ToString()),
                    new KeyValuePair<string, string>("LastOffsiteCopyTotalLatestSize", physicalServerSummary.LastOffsiteCopyTotalLatestSize.ToString()),
                    new KeyValuePair<string, string>("NextOffsiteCopyTime", DateTimeMapper.ToCmcTimeStamp(physicalServerSummary.NextOffsiteCopyTime)),
                    new KeyValuePair<string, string>("NextOffsiteCopyTimeTz", physicalServerSummary.NextOffsiteCopyTimeTz),
                    new KeyValuePair<string, string>("NextOffsiteCopyTimeOffset", physicalServerSummary.NextOffsiteCopyTimeOffset.ToString()),
                    new KeyValuePair<string, string>("TotalOffsiteCopySize", physicalServerSummary.TotalOffsiteCopySize.ToString()),
                    new KeyValuePair<string, string>("HasOffsiteLocation", Convert.ToInt32(physicalServerSummary.HasOffsiteLocation).ToString()),
                }
            };
            // The three license columns are written here in the middle of the list. The Update
            // mapping instead appends them last and without any comparison.
            return addDatabaseInstruction;
        }

        /// <summary>
        /// Builds a Create instruction for the endpoint_agent table. The agent Id is both the
        /// single primary key and the first value column, so the row's Id column is written
        /// explicitly, which the baas_account Create mapping does not do. A null summary throws
        /// NullReferenceException when Id is read for PrimaryKeys.
        /// </summary>
        public static DatabaseInstruction ToAddDatabaseInstruction(this EndpointAgentSummary endpointAgentSummary)
        {
            // LatestBackupResult goes through EnumMapper.ToSafeCmcString rather than an int cast.
            // Its column therefore holds whatever text that mapper returns, not the numeric form
            // used for BackupPolicyStatus and ConnectionStatus. Stale, Disabled and
            // LatestBackupHasWarnings become "1" or "0". LatestBackupTime, NextBackupTime and
            // DisconnectedOn are formatted by DateTimeMapper.ToCmcTimeStamp, and TimezoneOffset
            // uses plain ToString.
            var addDatabaseInstruction = new DatabaseInstruction()
            {
                ActionType = ActionType.Create,
                Table = "endpoint_agent",
                PrimaryKeys = new List<string>
                {
                    endpointAgentSummary.Id
                },
                Values = new List<KeyValuePair<string,string>>
                {
                    new KeyValuePair<string, string>("Id", endpointAgentSummary.Id),
                    new KeyValuePair<string, string>("Name", endpointAgentSummary.Name),
                    new KeyValuePair<string, string>("TimezoneId", endpointAgentSummary.TimezoneId),
                    new KeyValuePair<string, string>("TimezoneOffset", endpointAgentSummary.TimezoneOffset.ToString()),
                    new KeyValuePair<string, string>("Version", endpointAgentSummary.Version),
                    new KeyValuePair<string, string>("LatestBackupTime", DateTimeMapper.ToCmcTimeStamp(endpointAgentSummary.LatestBackupTime)),
                    new KeyValuePair<string, string>("LatestBackupResult", EnumMapper.ToSafeCmcString(endpointAgentSummary.LatestBackupResult)),
                    new KeyValuePair<string, string>("LatestBackupHasWarnings", Convert.ToInt32(endpointAgentSummary.LatestBackupHasWarnings).ToString()),
                    new KeyValuePair<string, string>("NextBackupTime", DateTimeMapper.ToCmcTimeStamp(endpointAgentSummary.NextBackupTime)),
                    new KeyValuePair<string, string>("GroupLabelDescription", endpointAgentSummary.GroupLabelDescription),
                    new KeyValuePair<string, string>("BackupPolicyId", endpointAgentSummary.BackupPolicyId),
                    new KeyValuePair<string, string>("BackupLocationId", endpointAgentSummary.BackupLocationId),
                    new KeyValuePair<string, string>("BackupPolicyDescription", endpointAgentSummary.BackupPolicyDescription),
                    new KeyValuePair<string, string>("BackupPolicyStatus", ((int)endpointAgentSummary.BackupPolicyStatus).ToString()),
                    new KeyValuePair<string, string>("ConnectionStatus", ((int)endpointAgentSummary.ConnectionStatus).ToString()),
                    new KeyValuePair<string, string>("Stale", Convert.ToInt32(endpointAgentSummary.Stale).ToString()),
                    new KeyValuePair<string, string>("DisconnectedOn", DateTimeMapper.ToCmcTimeStamp(endpointAgentSummary.DisconnectedOn)),
                    new KeyValuePair<string, string>("Disabled", Convert.ToInt32(endpointAgentSummary.Disabled).ToString()),
                }
            };
            // BackupPolicyId, BackupLocationId and BackupPolicyDescription are written here as
            // independent columns. The Update mapping treats them as one group that is rewritten
            // together.
            return addDatabaseInstruction;
        }
        
        /// <summary>
        /// Produces an Update for baas_account holding only the columns whose current value differs
        /// from the previous one. The row is keyed by the current Id. Id itself is never compared,
        /// and nothing checks that the two snapshots share an Id. If no column differs, the
        /// instruction still has ActionType Update but an empty Values list. A null previous
        /// snapshot throws at the first comparison.
        /// </summary>
        public static DatabaseInstruction ToUpdateDatabaseInstruction(this BaasAccount currentBaasAccount, BaasAccount previousBaasAccount)
        {
            // Values starts empty, and each differing column is appended in the order the Create
            // mapping lists them. For example, if only DisplayName changed from "A" to "B", Values
            // ends as the single pair ("DisplayName", "B").
            var updateDatabaseInstruction = new DatabaseInstruction()
            {
                ActionType = ActionType.Update,
                Table = "baas_account",
                PrimaryKeys = new List<string>
                {
                    currentBaasAccount.Id
                },
                Values = new List<KeyValuePair<string,string>>()
            };

            // String columns are compared with !=, which compares string contents ordinally. A
            // change in letter case therefore counts as a change, and so does null versus an empty
            // string.
            if (currentBaasAccount.EntityId != previousBaasAccount.EntityId )
            {
                // Only the current value is stored. The previous snapshot serves solely as the
                // baseline for the comparison.
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("EntityId", currentBaasAccount.EntityId));
            }
            
            if (currentBaasAccount.OffsiteServerId != previousBaasAccount.OffsiteServerId )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("OffsiteServerId", currentBaasAccount.OffsiteServerId));
            }
            
            // Each check is independent. Two columns that change together, such as
            // GrantedToEntityId and EntityId, each add their own pair.
            if (currentBaasAccount.GrantedToEntityId != previousBaasAccount.GrantedToEntityId )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("GrantedToEntityId", currentBaasAccount.GrantedToEntityId));
            }
            
            // AccountType is compared on its own type but written through Convert.ToInt32, giving
            // the same integer text that the Create mapping stores.
            if (currentBaasAccount.AccountType != previousBaasAccount.AccountType )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("AccountType", Convert.ToInt32(currentBaasAccount.AccountType).ToString()));
            }
            
            if (currentBaasAccount.DisplayName != previousBaasAccount.DisplayName )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("DisplayName", currentBaasAccount.DisplayName));
            }
            
            // Username is the last of the six columns. If all six changed, Values holds six pairs
            // in Create order.
            if (currentBaasAccount.Username != previousBaasAccount.Username )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("Username", currentBaasAccount.Username));
            }

            // Each column appears at most once, because each has exactly one guarded Add.
            return updateDatabaseInstruction;
        }

        /// <summary>
        /// Produces an Update for virtual_machine from two physical-server snapshots. Like the
        /// matching Create mapping, it assigns no PrimaryKeys. Most columns are appended only when
        /// they differ, but the three license columns at the end are appended every time. Values is
        /// therefore never empty: with identical snapshots it holds exactly
        /// SubscriptionLicenseValid, LicenseKeyId and SignedLicenseKey, and with every column
        /// changed it holds all 58 pairs.
        /// </summary>
        public static DatabaseInstruction ToUpdateDatabaseInstruction(this PhysicalServerSummary currentPhysicalServerSummary, PhysicalServerSummary previousPhysicalServerSummary)
        {
            // The guarded Adds below run through the backup columns, the backup-location flag and
            // then the offsite columns. Within the offsite block the order differs from the Create
            // mapping, so a column is identified by its key string, not by its position in Values.
            var updateDatabaseInstruction = new DatabaseInstruction()
            {
                ActionType = ActionType.Update,
                Table = "virtual_machine",
                Values = new List<KeyValuePair<string,string>>()
            };
            
            // Job id strings are compared by content. A change from null to an id adds the pair
            // with the new id; a change from an id to null adds the pair with a null value.
            if (currentPhysicalServerSummary.LastBackupJobId != previousPhysicalServerSummary.LastBackupJobId )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupJobId", currentPhysicalServerSummary.LastBackupJobId));
            }
            
            // Result enums are compared as enums and written as their integer value, the same text
            // the Create mapping stores. A result whose underlying value is 3 is written as "3".
            if (currentPhysicalServerSummary.LastBackupResult != previousPhysicalServerSummary.LastBackupResult )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupResult", ((int)currentPhysicalServerSummary.LastBackupResult).ToString()));
            }
            
            // Flag columns are compared on their own type and written as "1" or "0" through
            // Convert.ToInt32, matching the Create mapping.
            if (currentPhysicalServerSummary.LastBackupHasWarnings != previousPhysicalServerSummary.LastBackupHasWarnings )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupHasWarnings", Convert.ToInt32(currentPhysicalServerSummary.LastBackupHasWarnings).ToString()));
            }
            
            if (currentPhysicalServerSummary.Configured != previousPhysicalServerSummary.Configured )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("Configured", Convert.ToInt32(currentPhysicalServerSummary.Configured).ToString()));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedBackupDuration != previousPhysicalServerSummary.LastAttemptedBackupDuration )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedBackupDuration", currentPhysicalServerSummary.LastAttemptedBackupDuration.ToString()));
            }
            
            // Sizes are compared on their raw type and converted only when they differ. For
            // example, LastAttemptedBackupOriginalTransferSize going from 1024 to 2048 adds
            // ("LastAttemptedBackupOriginalTransferSize", "2048").
            if (currentPhysicalServerSummary.LastAttemptedBackupOriginalTransferSize != previousPhysicalServerSummary.LastAttemptedBackupOriginalTransferSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedBackupOriginalTransferSize", currentPhysicalServerSummary.LastAttemptedBackupOriginalTransferSize.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedBackupProcessedTransferSize != previousPhysicalServerSummary.LastAttemptedBackupProcessedTransferSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedBackupProcessedTransferSize", currentPhysicalServerSummary.LastAttemptedBackupProcessedTransferSize.ToString()));
            }
            
            // Times are compared before formatting. Two values that ToCmcTimeStamp would render
            // the same still add a pair if the raw values differ.
            if (currentPhysicalServerSummary.LastAttemptedBackupTime != previousPhysicalServerSummary.LastAttemptedBackupTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedBackupTime", DateTimeMapper.ToCmcTimeStamp(currentPhysicalServerSummary.LastAttemptedBackupTime)));
            }

            
            // The time, its offset and its Tz are checked separately. A change in only the offset
            // writes just the Offset column and leaves the stored time and Tz as they were.
            if (currentPhysicalServerSummary.LastAttemptedBackupTimeOffset != previousPhysicalServerSummary.LastAttemptedBackupTimeOffset )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedBackupTimeOffset", currentPhysicalServerSummary.LastAttemptedBackupTimeOffset.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedBackupTimeTz != previousPhysicalServerSummary.LastAttemptedBackupTimeTz )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedBackupTimeTz", currentPhysicalServerSummary.LastAttemptedBackupTimeTz));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedBackupTotalLatestSize != previousPhysicalServerSummary.LastAttemptedBackupTotalLatestSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedBackupTotalLatestSize", currentPhysicalServerSummary.LastAttemptedBackupTotalLatestSize.ToString()));
            }
            
            // Reads LastAttemptedBackupTotalSourceSize but writes the
            // LastAttemptedBackupTotalVmSourceSize column, the same name pairing the Create
            // mapping uses.
            if (currentPhysicalServerSummary.LastAttemptedBackupTotalSourceSize != previousPhysicalServerSummary.LastAttemptedBackupTotalSourceSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedBackupTotalVmSourceSize", currentPhysicalServerSummary.LastAttemptedBackupTotalSourceSize.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastBackupDuration != previousPhysicalServerSummary.LastBackupDuration )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupDuration", currentPhysicalServerSummary.LastBackupDuration.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastBackupOriginalTransferSize != previousPhysicalServerSummary.LastBackupOriginalTransferSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupOriginalTransferSize", currentPhysicalServerSummary.LastBackupOriginalTransferSize.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastBackupProcessedTransferSize != previousPhysicalServerSummary.LastBackupProcessedTransferSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupProcessedTransferSize", currentPhysicalServerSummary.LastBackupProcessedTransferSize.ToString()));
            }
            
            // The schedule time, offset and Tz form another trio of independent checks, formatted
            // the same way as the other time columns.
            if (currentPhysicalServerSummary.LastBackupScheduleTime != previousPhysicalServerSummary.LastBackupScheduleTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupScheduleTime", DateTimeMapper.ToCmcTimeStamp(currentPhysicalServerSummary.LastBackupScheduleTime)));
            }
            
            if (currentPhysicalServerSummary.LastBackupScheduleTimeOffset != previousPhysicalServerSummary.LastBackupScheduleTimeOffset )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupScheduleTimeOffset", currentPhysicalServerSummary.LastBackupScheduleTimeOffset.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastBackupScheduleTimeTz != previousPhysicalServerSummary.LastBackupScheduleTimeTz )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupScheduleTimeTz", currentPhysicalServerSummary.LastBackupScheduleTimeTz));
            }
            
            if (currentPhysicalServerSummary.LastBackupTime != previousPhysicalServerSummary.LastBackupTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupTime", DateTimeMapper.ToCmcTimeStamp(currentPhysicalServerSummary.LastBackupTime)));
            }
            
            if (currentPhysicalServerSummary.LastBackupTimeOffset != previousPhysicalServerSummary.LastBackupTimeOffset )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupTimeOffset", currentPhysicalServerSummary.LastBackupTimeOffset.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastBackupTimeTz != previousPhysicalServerSummary.LastBackupTimeTz )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupTimeTz", currentPhysicalServerSummary.LastBackupTimeTz));
            }
            
            if (currentPhysicalServerSummary.LastBackupTotalLatestSize != previousPhysicalServerSummary.LastBackupTotalLatestSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupTotalLatestSize", currentPhysicalServerSummary.LastBackupTotalLatestSize.ToString()));
            }
            
            // Reads LastBackupTotalSourceSize but writes the LastBackupTotalVmSourceSize column,
            // again matching the Create mapping's column name.
            if (currentPhysicalServerSummary.LastBackupTotalSourceSize != previousPhysicalServerSummary.LastBackupTotalSourceSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastBackupTotalVmSourceSize", currentPhysicalServerSummary.LastBackupTotalSourceSize.ToString()));
            }
            
            if (currentPhysicalServerSummary.NextBackupTime != previousPhysicalServerSummary.NextBackupTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("NextBackupTime", DateTimeMapper.ToCmcTimeStamp(currentPhysicalServerSummary.NextBackupTime)));
            }
            
            if (currentPhysicalServerSummary.NextBackupTimeOffset != previousPhysicalServerSummary.NextBackupTimeOffset )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("NextBackupTimeOffset", currentPhysicalServerSummary.NextBackupTimeOffset.ToString()));
            }
            
            if (currentPhysicalServerSummary.NextBackupTimeTz != previousPhysicalServerSummary.NextBackupTimeTz )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("NextBackupTimeTz", currentPhysicalServerSummary.NextBackupTimeTz));
            }
            
            // TotalBackupSize is compared and written like the other sizes, through != and
            // ToString.
            if (currentPhysicalServerSummary.TotalBackupSize != previousPhysicalServerSummary.TotalBackupSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("TotalBackupSize", currentPhysicalServerSummary.TotalBackupSize.ToString()));
            }
            
            // HasBackupLocation is the last backup-side column. Only the three license columns and
            // the offsite block follow it.
            if (currentPhysicalServerSummary.HasBackupLocation != previousPhysicalServerSummary.HasBackupLocation )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("HasBackupLocation", Convert.ToInt32(currentPhysicalServerSummary.HasBackupLocation).ToString()));
            }
            
            // The offsite-copy checks start here. They cover the same 27 offsite columns as the
            // Create mapping, but in a different sequence.
            if (currentPhysicalServerSummary.LastOffsiteCopyJobId != previousPhysicalServerSummary.LastOffsiteCopyJobId )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyJobId", currentPhysicalServerSummary.LastOffsiteCopyJobId));
            }
            
            // LastOffsiteCopyResult is written as its integer value, exactly like
            // LastBackupResult.
            if (currentPhysicalServerSummary.LastOffsiteCopyResult != previousPhysicalServerSummary.LastOffsiteCopyResult )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyResult", ((int)currentPhysicalServerSummary.LastOffsiteCopyResult).ToString()));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyHasWarnings != previousPhysicalServerSummary.LastOffsiteCopyHasWarnings )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyHasWarnings", Convert.ToInt32(currentPhysicalServerSummary.LastOffsiteCopyHasWarnings).ToString()));
            }
            
            // The attempted-copy time, Tz and offset are each compared on their own, so any one of
            // them can be written alone.
            if (currentPhysicalServerSummary.LastAttemptedOffsiteCopyTime != previousPhysicalServerSummary.LastAttemptedOffsiteCopyTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTime", DateTimeMapper.ToCmcTimeStamp(currentPhysicalServerSummary.LastAttemptedOffsiteCopyTime)));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedOffsiteCopyTimeTz != previousPhysicalServerSummary.LastAttemptedOffsiteCopyTimeTz )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTimeTz", currentPhysicalServerSummary.LastAttemptedOffsiteCopyTimeTz));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedOffsiteCopyTimeOffset != previousPhysicalServerSummary.LastAttemptedOffsiteCopyTimeOffset )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTimeOffset", currentPhysicalServerSummary.LastAttemptedOffsiteCopyTimeOffset.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedOffsiteCopyOriginalTransferSize != previousPhysicalServerSummary.LastAttemptedOffsiteCopyOriginalTransferSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyOriginalTransferSize", currentPhysicalServerSummary.LastAttemptedOffsiteCopyOriginalTransferSize.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedOffsiteCopyProcessedTransferSize != previousPhysicalServerSummary.LastAttemptedOffsiteCopyProcessedTransferSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyProcessedTransferSize", currentPhysicalServerSummary.LastAttemptedOffsiteCopyProcessedTransferSize.ToString()));
            }
            
            // Duration is compared on its raw type and written with plain ToString, like the
            // backup-side durations.
            if (currentPhysicalServerSummary.LastAttemptedOffsiteCopyDuration != previousPhysicalServerSummary.LastAttemptedOffsiteCopyDuration )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyDuration", currentPhysicalServerSummary.LastAttemptedOffsiteCopyDuration.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedOffsiteCopyTotalVmSourceSize != previousPhysicalServerSummary.LastAttemptedOffsiteCopyTotalVmSourceSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTotalVmSourceSize", currentPhysicalServerSummary.LastAttemptedOffsiteCopyTotalVmSourceSize.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastAttemptedOffsiteCopyTotalLatestSize != previousPhysicalServerSummary.LastAttemptedOffsiteCopyTotalLatestSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTotalLatestSize", currentPhysicalServerSummary.LastAttemptedOffsiteCopyTotalLatestSize.ToString()));
            }
            
            // The last completed copy's time trio is checked separately from the attempted copy's
            // trio above.
            if (currentPhysicalServerSummary.LastOffsiteCopyTime != previousPhysicalServerSummary.LastOffsiteCopyTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyTime", DateTimeMapper.ToCmcTimeStamp(currentPhysicalServerSummary.LastOffsiteCopyTime)));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyTimeTz != previousPhysicalServerSummary.LastOffsiteCopyTimeTz )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyTimeTz", currentPhysicalServerSummary.LastOffsiteCopyTimeTz));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyTimeOffset != previousPhysicalServerSummary.LastOffsiteCopyTimeOffset )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyTimeOffset", currentPhysicalServerSummary.LastOffsiteCopyTimeOffset.ToString()));
            }
            
            // The schedule time is formatted by DateTimeMapper.ToCmcTimeStamp, while its Tz and
            // offset below pass through as they are or via ToString.
            if (currentPhysicalServerSummary.LastOffsiteCopyScheduleTime != previousPhysicalServerSummary.LastOffsiteCopyScheduleTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyScheduleTime", DateTimeMapper.ToCmcTimeStamp(currentPhysicalServerSummary.LastOffsiteCopyScheduleTime)));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyScheduleTimeTz != previousPhysicalServerSummary.LastOffsiteCopyScheduleTimeTz )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyScheduleTimeTz", currentPhysicalServerSummary.LastOffsiteCopyScheduleTimeTz));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyScheduleTimeOffset != previousPhysicalServerSummary.LastOffsiteCopyScheduleTimeOffset )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyScheduleTimeOffset", currentPhysicalServerSummary.LastOffsiteCopyScheduleTimeOffset.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyOriginalTransferSize != previousPhysicalServerSummary.LastOffsiteCopyOriginalTransferSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyOriginalTransferSize", currentPhysicalServerSummary.LastOffsiteCopyOriginalTransferSize.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyProcessedTransferSize != previousPhysicalServerSummary.LastOffsiteCopyProcessedTransferSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyProcessedTransferSize", currentPhysicalServerSummary.LastOffsiteCopyProcessedTransferSize.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyDuration != previousPhysicalServerSummary.LastOffsiteCopyDuration )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyDuration", currentPhysicalServerSummary.LastOffsiteCopyDuration.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyTotalVmSourceSize != previousPhysicalServerSummary.LastOffsiteCopyTotalVmSourceSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyTotalVmSourceSize", currentPhysicalServerSummary.LastOffsiteCopyTotalVmSourceSize.ToString()));
            }
            
            if (currentPhysicalServerSummary.LastOffsiteCopyTotalLatestSize != previousPhysicalServerSummary.LastOffsiteCopyTotalLatestSize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LastOffsiteCopyTotalLatestSize", currentPhysicalServerSummary.LastOffsiteCopyTotalLatestSize.ToString()));
            }
            
            // The next scheduled copy time follows the same time, Tz and offset pattern.
            if (currentPhysicalServerSummary.NextOffsiteCopyTime != previousPhysicalServerSummary.NextOffsiteCopyTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("NextOffsiteCopyTime", DateTimeMapper.ToCmcTimeStamp(currentPhysicalServerSummary.NextOffsiteCopyTime)));
            }
            
            if (currentPhysicalServerSummary.NextOffsiteCopyTimeTz != previousPhysicalServerSummary.NextOffsiteCopyTimeTz )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("NextOffsiteCopyTimeTz", currentPhysicalServerSummary.NextOffsiteCopyTimeTz));
            }
            
            if (currentPhysicalServerSummary.NextOffsiteCopyTimeOffset != previousPhysicalServerSummary.NextOffsiteCopyTimeOffset )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("NextOffsiteCopyTimeOffset", currentPhysicalServerSummary.NextOffsiteCopyTimeOffset.ToString()));
            }

            // TotalOffsiteCopySize and HasOffsiteLocation close the conditional part of this
            // method, which adds at most 55 pairs.
            if (currentPhysicalServerSummary.TotalOffsiteCopySize != previousPhysicalServerSummary.TotalOffsiteCopySize )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("TotalOffsiteCopySize", currentPhysicalServerSummary.TotalOffsiteCopySize.ToString()));
            }
            
            if (currentPhysicalServerSummary.HasOffsiteLocation != previousPhysicalServerSummary.HasOffsiteLocation )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("HasOffsiteLocation", Convert.ToInt32(currentPhysicalServerSummary.HasOffsiteLocation).ToString()));
            }

            // The license columns skip the snapshot comparison, so every Update carries them even
            // when they are unchanged. SubscriptionLicenseValid is written as "1" or "0".
            updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("SubscriptionLicenseValid", Convert.ToInt32(currentPhysicalServerSummary.SubscriptionLicenseValid).ToString()));
            // LicenseKeyId and SignedLicenseKey are written as they are. A null in the current
            // snapshot becomes a pair with a null value.
            updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LicenseKeyId", currentPhysicalServerSummary.LicenseKeyId));
            updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("SignedLicenseKey", currentPhysicalServerSummary.SignedLicenseKey));

            // Values ends with between 3 and 58 pairs.
            return updateDatabaseInstruction;
        }

        /// <summary>
        /// Produces an Update for endpoint_agent keyed by the previous snapshot's Id, whereas the
        /// baas_account Update keys by the current Id. Id itself is never compared or written, so a
        /// differing current Id has no effect on the instruction. A null previous snapshot throws
        /// while the key is built.
        /// </summary>
        public static DatabaseInstruction ToUpdateDatabaseInstruction(this EndpointAgentSummary currentEndpointAgentSummary, EndpointAgentSummary previousEndpointAgentSummary)
        {
            // Values is never empty, because BackupPolicyStatus is appended without a check. With
            // identical snapshots it holds only that one pair, and at most it holds 17 pairs.
            var updateDatabaseInstruction = new DatabaseInstruction()
            {
                ActionType = ActionType.Update,
                Table = "endpoint_agent",
                PrimaryKeys = new List<string>
                {
                    previousEndpointAgentSummary.Id
                },
                Values = new List<KeyValuePair<string,string>>()
            };
            
            // Name, TimezoneId and Version are strings compared by content, so a change in letter
            // case alone is written.
            if (currentEndpointAgentSummary.Name != previousEndpointAgentSummary.Name )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("Name", currentEndpointAgentSummary.Name));
            }
            
            if (currentEndpointAgentSummary.TimezoneId != previousEndpointAgentSummary.TimezoneId )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("TimezoneId", currentEndpointAgentSummary.TimezoneId));
            }
            
            // TimezoneOffset is compared on its raw type and written with ToString, matching the
            // Create mapping.
            if (currentEndpointAgentSummary.TimezoneOffset != previousEndpointAgentSummary.TimezoneOffset )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("TimezoneOffset", currentEndpointAgentSummary.TimezoneOffset.ToString()));
            }
            
            if (currentEndpointAgentSummary.Version != previousEndpointAgentSummary.Version )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("Version", currentEndpointAgentSummary.Version));
            }
            
            // LatestBackupTime is compared raw and formatted only when written.
            if (currentEndpointAgentSummary.LatestBackupTime != previousEndpointAgentSummary.LatestBackupTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LatestBackupTime", DateTimeMapper.ToCmcTimeStamp(currentEndpointAgentSummary.LatestBackupTime)));
            }
            
            // LatestBackupResult is compared on its own type but written through
            // EnumMapper.ToSafeCmcString, the same text form the Create mapping stores.
            if (currentEndpointAgentSummary.LatestBackupResult != previousEndpointAgentSummary.LatestBackupResult )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LatestBackupResult", EnumMapper.ToSafeCmcString(currentEndpointAgentSummary.LatestBackupResult)));
            }
            
            if (currentEndpointAgentSummary.LatestBackupHasWarnings != previousEndpointAgentSummary.LatestBackupHasWarnings )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("LatestBackupHasWarnings", Convert.ToInt32(currentEndpointAgentSummary.LatestBackupHasWarnings).ToString()));
            }
            
            if (currentEndpointAgentSummary.NextBackupTime != previousEndpointAgentSummary.NextBackupTime )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("NextBackupTime", DateTimeMapper.ToCmcTimeStamp(currentEndpointAgentSummary.NextBackupTime)));
            }

            // GroupLabelDescription is a plain string column with its own independent check.
            if (currentEndpointAgentSummary.GroupLabelDescription != previousEndpointAgentSummary.GroupLabelDescription )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("GroupLabelDescription", currentEndpointAgentSummary.GroupLabelDescription));
            }
            
            // Check if we need to update any of these fields 
            if (currentEndpointAgentSummary.BackupPolicyId != previousEndpointAgentSummary.BackupPolicyId ||
            currentEndpointAgentSummary.BackupPolicyDescription != previousEndpointAgentSummary.BackupPolicyDescription || 
            currentEndpointAgentSummary.BackupLocationId != previousEndpointAgentSummary.BackupLocationId)
            {
                // The three policy and location columns are written together whenever any one of
                // them differs. If only BackupPolicyDescription changes, Values also gains
                // BackupPolicyId and BackupLocationId with their unchanged current values, so the
                // three stored columns always come from one snapshot.
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("BackupPolicyId", currentEndpointAgentSummary.BackupPolicyId));
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("BackupPolicyDescription", currentEndpointAgentSummary.BackupPolicyDescription));
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("BackupLocationId", currentEndpointAgentSummary.BackupLocationId));
            }

            // BackupPolicyStatus is appended on every Update, written as its integer value. It is
            // the only column in this method written without any comparison.
            updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("BackupPolicyStatus", ((int)currentEndpointAgentSummary.BackupPolicyStatus).ToString()));
            
            // ConnectionStatus is written as its integer value, like BackupPolicyStatus, but only
            // when it differs.
            if (currentEndpointAgentSummary.ConnectionStatus != previousEndpointAgentSummary.ConnectionStatus )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("ConnectionStatus", ((int)currentEndpointAgentSummary.ConnectionStatus).ToString()));
            }
            
            // Stale and Disabled are flags written as "1" or "0" through Convert.ToInt32.
            if (currentEndpointAgentSummary.Stale != previousEndpointAgentSummary.Stale )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("Stale", Convert.ToInt32(currentEndpointAgentSummary.Stale).ToString()));
            }
            
            // DisconnectedOn is compared raw and formatted by DateTimeMapper.ToCmcTimeStamp only
            // when it differs.
            if (currentEndpointAgentSummary.DisconnectedOn != previousEndpointAgentSummary.DisconnectedOn )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("DisconnectedOn", DateTimeMapper.ToCmcTimeStamp(currentEndpointAgentSummary.DisconnectedOn)));
            }
            
            if (currentEndpointAgentSummary.Disabled != previousEndpointAgentSummary.Disabled )
            {
                updateDatabaseInstruction.Values.Add(new KeyValuePair<string, string>("Disabled", Convert.ToInt32(currentEndpointAgentSummary.Disabled).ToString()));
            }
            // With every column changed, the 17 pairs are every Create column except Id.
            return updateDatabaseInstruction;
        }
        
        /// <summary>
        /// Builds a Delete for the baas_account row, with the account's Id as the sole key. Values
        /// is an empty, non-null list, so code that iterates it sees zero entries rather than null.
        /// </summary>
        public static DatabaseInstruction ToDeleteDatabaseInstruction(this BaasAccount baasAccount)
        {
            // The Delete reuses the same table name as the Create and Update mappings. A rename of
            // the table must change all three baas_account mappings together.
            var deleteDatabaseInstruction = new DatabaseInstruction
            {
                ActionType = ActionType.Delete,
                Table = "baas_account",
                PrimaryKeys = new List<string>
                {
                    baasAccount.Id
                },
                Values = new List<KeyValuePair<string,string>>()
            };
            return deleteDatabaseInstruction;
        }

        /// <summary>
        /// Builds a Delete for the endpoint_agent row keyed by the agent's Id, with an empty,
        /// non-null Values list. A null summary throws when Id is read.
        /// </summary>
        public static DatabaseInstruction ToDeleteDatabaseInstruction(this EndpointAgentSummary endpointAgentSummary)
        {
            // The table name matches the endpoint_agent Create and Update mappings, and all three
            // must change together if it is renamed.
            var deleteDatabaseInstruction = new DatabaseInstruction
            {
                ActionType = ActionType.Delete,
                Table = "endpoint_agent",
                PrimaryKeys = new List<string>
                {
                    endpointAgentSummary.Id
                },
                Values = new List<KeyValuePair<string,string>>()
            };
            return deleteDatabaseInstruction;
        }
    }
}
