/*
 * Extension methods translate between the endpoint agent's own contract types and the WelleRix
 * endpoint SDK and API DTOs. Backup policy directory trees convert in both directions; policies,
 * locations, restore requests, operation history, skipped files and errors convert in one
 * direction only. Each list mapper returns null for a null list and otherwise maps items one by
 * one through its single-item counterpart, so a null entry becomes a null entry at the same
 * position. The enum mappers map unlisted input values to a fixed default instead of throwing. No
 * state is shared between calls. The two methods that decode stored error text catch any exception
 * and trace a warning, so a bad error text never stops the rest of the record from being mapped.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.EndpointApi;
using WelleRix.Contracts.Dto.EndpointSdk;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using Lannoto.Common.Tracing;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using LocationType = Lannoto.WindowsAgent.Contracts.Data.LocationType;
using BackupLocationType = WelleRix.Contracts.Dto.Enums.Common.BackupLocationType;
using LocationDetails = WelleRix.Contracts.Dto.EndpointApi.LocationDetails;
using SkippedFileInfo = Lannoto.WindowsAgent.Contracts.Interfaces.SkippedFileInfo;
using SkippedFileReason = WelleRix.Contracts.Dto.Enums.SkippedFileReason;
using BackupPolicyIncludedDirectory = WelleRix.Contracts.Dto.EndpointSdk.BackupPolicyIncludedDirectory;
using BackupPolicyExcludedDirectory = WelleRix.Contracts.Dto.EndpointSdk.BackupPolicyExcludedDirectory;
using PolicyIncludedDirectory = Lannoto.EndPointBackup.Contracts.Data.PolicyIncludedDirectory;
using PolicyExcludedDirectory = Lannoto.EndPointBackup.Contracts.Data.PolicyExcludedDirectory;

namespace Lannoto.EndPointBackup.Contracts.Mappers {
    /// <summary>
    /// Every member is a static extension method. Because an extension call on a null receiver
    /// still runs the method, the null checks at the top of each mapper are what turn a null source
    /// into a null result.
    /// </summary>
    public static class CmcMapper {
        /// <summary>
        /// Maps to <see cref="CmcRegistrationStatusBrief"/>.
        /// </summary>
        public static CmcRegistrationStatusBrief ToCmcRegistrationStatus(this EndpointMspDetailsBrief physicalServerMspDetailsBrief,
                                                                         CmcConnectionState cmcConnectionState) {
            // Pairs the MSP details object as given with the connection state passed by the
            // caller.
            return new CmcRegistrationStatusBrief {
                CmcConnectionState = cmcConnectionState,
                MspDetails = physicalServerMspDetailsBrief
            };
        }

        public static List<BackupPolicyIncludedDirectory> ToBackupPolicyIncludedDirectoryList(
            this List<PolicyIncludedDirectory> includedDirectoryList) {
            // A null list gives null and an empty list gives an empty list.
            // ToBackupPolicyIncludedDirectory returns null for a null item, so the output keeps
            // the same count and order as the input.
            if (includedDirectoryList == null) {
                return null;
            }

            var backupPolicyIncludedDirectoryList = new List<BackupPolicyIncludedDirectory>();
            foreach (var policyIncludedDirectory in includedDirectoryList) {
                var backupPolicyIncludedDirectory = policyIncludedDirectory.ToBackupPolicyIncludedDirectory();
                backupPolicyIncludedDirectoryList.Add(backupPolicyIncludedDirectory);
            }

            return backupPolicyIncludedDirectoryList;
        }

        public static BackupPolicyIncludedDirectory ToBackupPolicyIncludedDirectory(
            this PolicyIncludedDirectory policyIncludedDirectory) {
            if (policyIncludedDirectory == null) {
                return null;
            }

            // The nested subdirectory list is converted through
            // ToBackupPolicyExcludedDirectoryList, so a null nested list stays null instead of
            // becoming empty.
            return new BackupPolicyIncludedDirectory {
                Directory = policyIncludedDirectory.Directory,
                ExcludedSubDirectories = policyIncludedDirectory.ExcludedSubDirectories.ToBackupPolicyExcludedDirectoryList()
            };
        }

        public static List<BackupPolicyExcludedDirectory> ToBackupPolicyExcludedDirectoryList(
            this List<PolicyExcludedDirectory> excludedDirectoryList) {
            if (excludedDirectoryList == null) {
                return null;
            }

            var backupPolicyExcludedDirectoryList = new List<BackupPolicyExcludedDirectory>();
            foreach (var policyIncludedDirectory in excludedDirectoryList) {
                var backupPolicyExcludedDirectory = policyIncludedDirectory.ToBackupPolicyExcludedDirectory();
                backupPolicyExcludedDirectoryList.Add(backupPolicyExcludedDirectory);
            }

            return backupPolicyExcludedDirectoryList;
        }

        public static BackupPolicyExcludedDirectory ToBackupPolicyExcludedDirectory(
            this PolicyExcludedDirectory policyExcludedDirectory) {
            if (policyExcludedDirectory == null) {
                return null;
            }

            // The agent's ExcludedFileWildcards value goes into the SDK's ExcludedFileExtensions.
            // ToPolicyExcludedDirectory does the reverse, so a round trip keeps the value
            // unchanged.
            return new BackupPolicyExcludedDirectory {
                Directory = policyExcludedDirectory.Directory,
                ExcludedFileExtensions = policyExcludedDirectory.ExcludedFileWildcards
            };
        }

        /// <summary>
        /// Inverse of ToBackupPolicyIncludedDirectory. Directory is copied, and the nested
        /// exclusions are converted back through ToPolicyExcludedDirectoryList.
        /// </summary>
        public static PolicyIncludedDirectory ToPolicyIncludedDirectory(
            this BackupPolicyIncludedDirectory backupPolicyIncludedDirectory) {
            if (backupPolicyIncludedDirectory == null) {
                return null;
            }

            return new PolicyIncludedDirectory {
                Directory = backupPolicyIncludedDirectory.Directory,
                ExcludedSubDirectories = backupPolicyIncludedDirectory.ExcludedSubDirectories.ToPolicyExcludedDirectoryList()
            };
        }

        public static List<PolicyExcludedDirectory> ToPolicyExcludedDirectoryList(
            this List<BackupPolicyExcludedDirectory> backupPolicyExcludedDirectoryList) {
            if (backupPolicyExcludedDirectoryList == null) {
                return null;
            }

            var policyExcludedDirectoryList = new List<PolicyExcludedDirectory>();
            foreach (var backupPolicyIncludedDirectory in backupPolicyExcludedDirectoryList) {
                var policyIncludedDirectory = backupPolicyIncludedDirectory.ToPolicyExcludedDirectory();
                policyExcludedDirectoryList.Add(policyIncludedDirectory);
            }

            return policyExcludedDirectoryList;
        }

        public static PolicyExcludedDirectory ToPolicyExcludedDirectory(
            this BackupPolicyExcludedDirectory backupPolicyExcludedDirectory) {
            if (backupPolicyExcludedDirectory == null) {
                return null;
            }

            return new PolicyExcludedDirectory {
                Directory = backupPolicyExcludedDirectory.Directory,
                ExcludedFileWildcards = backupPolicyExcludedDirectory.ExcludedFileExtensions
            };
        }

        public static List<PolicyIncludedDirectory> ToPolicyIncludedDirectoryList(
            this List<BackupPolicyIncludedDirectory> backupPolicyIncludedDirectoryList) {
            if (backupPolicyIncludedDirectoryList == null) {
                return null;
            }

            var policyIncludedDirectoryList = new List<PolicyIncludedDirectory>();
            foreach (var backupPolicyIncludedDirectory in backupPolicyIncludedDirectoryList) {
                var policyIncludedDirectory = backupPolicyIncludedDirectory.ToPolicyIncludedDirectory();
                policyIncludedDirectoryList.Add(policyIncludedDirectory);
            }

            return policyIncludedDirectoryList;
        }

        /// <summary>
        /// Only FileFolder keeps its meaning. DataVolume and any value not listed both become
        /// FullImage.
        /// </summary>
        public static BackupTypes ToBackupTypes(this BackupPolicyBackupType backupPolicyBackupType) {
            switch (backupPolicyBackupType) {
                case BackupPolicyBackupType.FileFolder:
                    return BackupTypes.FileFolder;
                case BackupPolicyBackupType.DataVolume:
                default:
                    return BackupTypes.FullImage;
            }
        }

        public static List<EndpointPolicy> ToEndpointPolicyList(this EndpointManagerSetBackupPolicyDetails setBackupPolicyDetails) {
            // A null details object and a null policy collection both give null rather than an
            // empty list.
            if ((setBackupPolicyDetails == null) || (setBackupPolicyDetails.BackupPolicies == null)) {
                return null;
            }

            var policyList = new List<EndpointPolicy>();
            foreach (var safeBackupPolicy in setBackupPolicyDetails.BackupPolicies) {
                var backupPolicy = safeBackupPolicy.ToEndpointPolicy();
                policyList.Add(backupPolicy);
            }

            return policyList;
        }

        public static EndpointPolicy ToEndpointPolicy(this SafeBackupPolicy safeBackupPolicy) {
            if (safeBackupPolicy == null) {
                return null;
            }

            // The backup type and the included directory tree are converted by the mappers above.
            // The retention day count and the enabled flag go into separate fields.
            return new EndpointPolicy {
                Name = safeBackupPolicy.Name,
                Id = safeBackupPolicy.BackupPolicyId,
                EntityId = safeBackupPolicy.CustomerEntityId,
                BackupSchedule = safeBackupPolicy.BackupSchedule,
                BackupLocationId = safeBackupPolicy.BackupLocationId,
                BandwidthThrottle = safeBackupPolicy.ThrottleBandwidth,
                BackupType = safeBackupPolicy.BackupType.ToBackupTypes(),
                BackupLimitTimeEnd = safeBackupPolicy.LimitBackupTimeEnd,
                BackupLimitTime = safeBackupPolicy.LimitBackupTimeWindow,
                RetentionPolicyValue = safeBackupPolicy.PrimaryRetentionDays,
                BackupLimitTimeStart = safeBackupPolicy.LimitBackupTimeStart,
                RetentionPolicy = safeBackupPolicy.PrimaryRetentionEnabled,
                BandwidthThrottleValue = (int)safeBackupPolicy.ThrottleBandwidthMbps * 1000,
                IncludedDirectoryList = safeBackupPolicy.BackupDirectories.ToPolicyIncludedDirectoryList(),
                WarnMissingDirectory = safeBackupPolicy.WarnMissingDirectory,
                WarnOverdueBackup = safeBackupPolicy.WarnOverdueBackup,
                WarnSkippedCompOrEnc = safeBackupPolicy.WarnSkippedCompOrEnc,
                WarnSkippedSparseFiles = safeBackupPolicy.WarnSkippedSparseFiles
            };
        }

        public static AzureBackupLocation ToAzureBackupLocation(this EndpointManagerSetBackupLocationDetails setBackupLocationDetails) {
            // Returns null when either the details object or its BackupLocation is null. The
            // location's Description becomes the Name.
            if ((setBackupLocationDetails == null) || (setBackupLocationDetails.BackupLocation == null)) {
                return null;
            }

            return new AzureBackupLocation {
                Name = setBackupLocationDetails.BackupLocation.Description,
                ConnectionString = setBackupLocationDetails.BackupLocation.ConnectionString,
                Id = setBackupLocationDetails.BackupLocation.BackupLocationIdentifier.BackupLocationId,
                EntityId = setBackupLocationDetails.BackupLocation.BackupLocationIdentifier.CustomerEntityId
            };
        }

        /// <summary>
        /// FailedToAssign becomes Failed, the other listed values keep their names, and any other
        /// value becomes Unknown.
        /// </summary>
        public static WelleRix.Contracts.Dto.Enums.Common.EndpointAgentBackupPolicyStatus ToEndpointAgentBackupPolicyStatus(this AssignedPolicyStatus assignedPolicyStatus) {
            switch (assignedPolicyStatus) {
                case AssignedPolicyStatus.Unknown:
                    return WelleRix.Contracts.Dto.Enums.Common.EndpointAgentBackupPolicyStatus.Unknown;
                case AssignedPolicyStatus.Assigning:
                    return WelleRix.Contracts.Dto.Enums.Common.EndpointAgentBackupPolicyStatus.Assigning;
                case AssignedPolicyStatus.Assigned:
                    return WelleRix.Contracts.Dto.Enums.Common.EndpointAgentBackupPolicyStatus.Assigned;
                case AssignedPolicyStatus.FailedToAssign:
                    return WelleRix.Contracts.Dto.Enums.Common.EndpointAgentBackupPolicyStatus.Failed;
                default:
                    return WelleRix.Contracts.Dto.Enums.Common.EndpointAgentBackupPolicyStatus.Unknown;
            }
        }

        /// <summary>
        /// Abort and Warning are both reported as Information, and only Fail is Critical. Success
        /// and any value not listed, Empty included, give Ok.
        /// </summary>
        public static ErrorMessageSeverity ToErrorMessageSeverity(this ResultType resultType) {
            switch (resultType) {
                case ResultType.Abort:
                case ResultType.Warning:
                    return ErrorMessageSeverity.Information;
                case ResultType.Fail:
                    return ErrorMessageSeverity.Critical;
                case ResultType.Success:
                default:
                    return ErrorMessageSeverity.Ok;
            }
        }

        /// <summary>
        /// A warning result counts as Success here. ToEndpointManagerOperationHistory reports the
        /// warning separately through HasWarnings. Unlisted values give Unknown.
        /// </summary>
        public static OperationResult ToOperationResult(this ResultType resultType) {
            switch (resultType) {
                case ResultType.Success:
                case ResultType.Warning:
                    return OperationResult.Success;
                case ResultType.Fail:
                    return OperationResult.Failed;
                case ResultType.Abort:
                    return OperationResult.Aborted;
                case ResultType.Empty:
                    return OperationResult.Empty;
                default:
                    return OperationResult.Unknown;
            }
        }

        /// <summary>
        /// The WelleRix location type becomes Cloud and LannotoAzureCloud becomes CloudSDK. Any
        /// other value falls back to Local.
        /// </summary>
        public static LocationType ToLocationType(this BackupLocationType cmcLocationType) {
            switch (cmcLocationType) {
                case BackupLocationType.Local:
                    return LocationType.Local;
                case BackupLocationType.UncShare:
                    return LocationType.UNC;
                case BackupLocationType.WelleRix:
                    return LocationType.Cloud;
                case BackupLocationType.LannotoAzureCloud:
                    return LocationType.CloudSDK;
                default:
                    return LocationType.Local;
            }
        }

        public static BaseLocation ToBaseLocation(this LocationDetails cmcLocationDetails) {
            if (cmcLocationDetails == null) {
                return null;
            }
            BaseLocation baseLocation = null;
            // Local and UNC shares use the same shape. The share credentials are grouped into a
            // LoginCredentials object. Location types not listed here, such as WelleRix, match no
            // case and leave the result null.
            switch (cmcLocationDetails.LocationType) {
                case BackupLocationType.Local:
                case BackupLocationType.UncShare:
                    baseLocation = new Lannoto.EndPointBackup.Contracts.Data.LocationDetails {
                        Path = cmcLocationDetails.Path,
                        VolumeId = cmcLocationDetails.VolumeId,
                        Directory = cmcLocationDetails.Directory,
                        DataPort = cmcLocationDetails.TransmitPort,
                        ControlPort = cmcLocationDetails.ControlPort,
                        LocationType = cmcLocationDetails.LocationType.ToLocationType(),
                        NetworkCredentials = new LoginCredentials {
                            Domain = cmcLocationDetails.Domain,
                            Username = cmcLocationDetails.Username,
                            Password = cmcLocationDetails.Password
                        }
                    };
                    break;
                case BackupLocationType.LannotoAzureCloud:
                    // Path holds a storage connection string here. The lazy match takes the text
                    // between "AccountName=" and the next semicolon; for example,
                    // "Protocol=https;AccountName=acct1;AccountKey=k" gives "acct1". With no match
                    // the Id is an empty string. Only the stored ConnectionString is trimmed.
                    baseLocation = new AzureBackupLocation {
                        ConnectionString = cmcLocationDetails.Path?.Trim(),
                        Id = Regex.Match(cmcLocationDetails.Path, @"AccountName=(.+?);").Groups[1].Value
                    };
                    break;
            }
            return baseLocation;
        }

        public static RestoreDetails ToRestoreDetails(this EndpointManagerStartRestoreDetails startRestoreDetails) {
            if (startRestoreDetails == null) {
                return null;
            }

            var sourceMachineIdentifier = startRestoreDetails.EndpointIdentifier;
            // Rebuilds the SDK endpoint identifier as the agent's identifier type from its
            // endpoint id and customer entity id.
            var endpointMachineIdentifier = new EndPointMachineIdentifier(sourceMachineIdentifier.EndpointId, sourceMachineIdentifier.CustomerEntityId);

            // Guid.Parse throws a FormatException if RealmId is not a GUID string. ToUniversalTime
            // treats a time of Unspecified kind as local. The restore type is always file level.
            // RestoreLocation needs no null-conditional because ToBaseLocation already returns
            // null for a null receiver.
            return new RestoreDetails {
                EndpointToRestore = endpointMachineIdentifier,
                RealmId = Guid.Parse(startRestoreDetails.RealmId),
                RestoreVersion = startRestoreDetails.RestoreVersion.ToUniversalTime(),
                RestoreLocation = startRestoreDetails.RestoreLocation.ToBaseLocation(),
                RestoreType = Data.Api.RestoreType.FileLevelRestore,
                BackupLocation = startRestoreDetails.BackupLocation?.ToBaseLocation(),
                FileIdsToRestore = startRestoreDetails.FileIdsToRestore
            };
        }

        public static List<EndpointManagerOperationHistory> ToEndpointManagerOperationHistoryList(this List<OperationHistory> operationHistoryList, string endpointManagerId) {
            if (operationHistoryList == null) {
                return null;
            }

            var endpointManagerHistoryList = new List<EndpointManagerOperationHistory>();
            foreach (var operationHistory in operationHistoryList) {
                // The same endpoint manager id is stamped on every history entry.
                var endpointManagerOperationHistory = operationHistory.ToEndpointManagerOperationHistory(endpointManagerId);
                endpointManagerHistoryList.Add(endpointManagerOperationHistory);
            }

            return endpointManagerHistoryList;
        }

        public static EndpointManagerOperationHistory ToEndpointManagerOperationHistory(this OperationHistory operationHistory, string endpointManagerId) {
            if (operationHistory == null) {
                return null;
            }

            // The job id fills both Id and JobId. TimeEnded is the start time plus Duration
            // seconds, so a start of 10:00:00 with a duration of 90 gives 10:01:30. All three
            // offsets come from the local zone's base offset, which ignores daylight saving, so a
            // UTC+1 zone records 60 even in summer. Sizes are reused across fields: OriginalSize
            // fills the total backup and source sizes, and CompressedSize fills the latest and
            // treated sizes. Source and destination location types are fixed. HasWarnings matches
            // the results that ToErrorMessageSeverity reports as Information.
            var history = new EndpointManagerOperationHistory {
                Id = operationHistory.JobId.ToString(),
                JobId = operationHistory.JobId.ToString(),
                EndpointManagerId = endpointManagerId,
                CustomerEntityId = operationHistory.EntityId,
                EndpointAgentId = operationHistory.EndpointId,
                VersionTime = operationHistory.BackupVersion,
                TimeEndedTz = TimeZoneInfo.Local.Id,
                TimeEndedOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
                TimeEnded = operationHistory.OperationTimeStamp.AddSeconds(operationHistory.Duration),
                TimeStartedTz = TimeZoneInfo.Local.Id,
                TimeStarted = operationHistory.OperationTimeStamp,
                TimeStartedOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
                VersionTimeTz = TimeZoneInfo.Local.Id,
                VersionTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
                TotalBackupSize = operationHistory.OriginalSize,
                TotalLatestSize = operationHistory.CompressedSize,
                OriginalSizeProcessed = operationHistory.ChangedBytes,
                TreatedSizeProcessed = operationHistory.CompressedSize,
                TotalEndpointSourceSize = operationHistory.OriginalSize,
                TotalDuration = operationHistory.Duration,
                OperationResult = operationHistory.ResultType.ToOperationResult(),
                JobSubOperationType = operationHistory.RestoreType.ToJobSubOperationType(),
                JobOperationType = operationHistory.JobOperationType.ToEndpointOperationType(),
                SourceBackupLocationType = BackupLocationType.Local,
                DestinationBackupLocationType = BackupLocationType.LannotoAzureCloud,
                HasWarnings = operationHistory.ResultType == ResultType.Warning ||
                              operationHistory.ResultType == ResultType.Abort,
                GroupLabel = operationHistory.GroupLabel,
                SourceEndpointAgentName = operationHistory.MachineName,
                DestinationEndpointAgentName = operationHistory.RestoreHost
            };

            // ErrorMessageCodes is set only when error text exists, and it then holds exactly one
            // code. That code is the decoded error key, or "GenericError" if decoding throws for
            // any reason, including a null decode result whose Key cannot be read.
            if (!string.IsNullOrEmpty(operationHistory.DbErrorText)) {
                string errorCode = "GenericError";
                try {
                    errorCode = operationHistory.DbErrorText.ToErrorInfo().Key;
                }
                catch (Exception e) {
                    Tracer.Warn($"Failed to decode error message for job {operationHistory.JobId}.", e, typeof(CmcMapper));
                }
                history.ErrorMessageCodes = new List<string> { errorCode };
            }
            return history;
        }

        /// <summary>
        /// VolumeLevel becomes Full, FileLevel becomes File, and anything else becomes Undefined.
        /// </summary>
        public static EndpointSubOperationType ToJobSubOperationType(this RestoreTypes restoreTypes) {
            switch (restoreTypes) {
                case RestoreTypes.VolumeLevel:
                    return EndpointSubOperationType.Full;
                case RestoreTypes.FileLevel:
                    return EndpointSubOperationType.File;
                default:
                    return EndpointSubOperationType.Undefined;
            }
        }

        /// <summary>
        /// A null list gives null. Otherwise each item is converted in order through ToSkippedFile.
        /// </summary>
        public static List<SkippedFile> ToSkippedFileList(this List<SkippedFileInfo> skippedFileInfoList) {
            if (skippedFileInfoList == null) {
                return null;
            }
            var skippedFileList = new List<SkippedFile>();
            foreach (var skippedFileInfo in skippedFileInfoList) {
                var skippedFile = skippedFileInfo.ToSkippedFile();
                skippedFileList.Add(skippedFile);
            }

            return skippedFileList;
        }

        /// <summary>
        /// Copies the path, stores the item's Id as SkippedFileId, and translates the reason flags.
        /// </summary>
        public static SkippedFile ToSkippedFile(this SkippedFileInfo skippedFileInfo) {
            return new SkippedFile {
                Path = skippedFileInfo.Path,
                SkippedFileId = skippedFileInfo.Id,
                SkippedFileReason = skippedFileInfo.Reason.ToCmcSkippedFileReason()
            };
        }

        /// <summary>
        /// Translates flags bit by bit, starting from Undefined and adding each of the four known
        /// flags found in the input. For example, Corrupt|Sparse becomes Corrupt|Sparse in the
        /// target enum. Input flags outside these four are dropped, and an input with none of them
        /// gives Undefined.
        /// </summary>
        public static SkippedFileReason ToCmcSkippedFileReason(this WindowsAgent.Contracts.Interfaces.SkippedFileReason skippedFileReason) {
            var skippedFileInfoReason = SkippedFileReason.Undefined;
            if (skippedFileReason.HasFlag(WindowsAgent.Contracts.Interfaces.SkippedFileReason.Corrupt)) {
                skippedFileInfoReason |= SkippedFileReason.Corrupt;
            }
            if (skippedFileReason.HasFlag(WindowsAgent.Contracts.Interfaces.SkippedFileReason.Sparse)) {
                skippedFileInfoReason |= SkippedFileReason.Sparse;
            }
            if (skippedFileReason.HasFlag(WindowsAgent.Contracts.Interfaces.SkippedFileReason.SizeChanged)) {
                skippedFileInfoReason |= SkippedFileReason.SizeChanged;
            }
            if (skippedFileReason.HasFlag(WindowsAgent.Contracts.Interfaces.SkippedFileReason.CompressedOrEncrypted)) {
                skippedFileInfoReason |= SkippedFileReason.CompressedOrEncrypted;
            }

            return skippedFileInfoReason;
        }


        /// <summary>
        /// True only for the three keys that report totals of skipped sparse, corrupt, and
        /// encrypted-or-compressed files.
        /// </summary>
        private static bool IsSkippedFileWarning(this Lannoto.Common.Error.ErrorInfo lannotoError) {
            switch (lannotoError.Key) {
                case "SkippedSparseFilesIncTotal":
                case "SkippedCorruptFilesIncTotal":
                case "SkippedEncryptedOrCompressedFilesIncTotal":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The out flag is cleared first so that every return path assigns it. Null or empty text
        /// gives null, and so does a resolved error marked not to be shown.
        /// </summary>
        public static EndpointError ToEndpointError(this string dbErrorText, out bool skippedFilesWarning) {
            skippedFilesWarning = false;
            if (string.IsNullOrEmpty(dbErrorText)) {
                return null;
            }
            var errorMessage = "";
            // These local names are swapped relative to their content. errorMessage ends up
            // holding the resolved Solution and solution holds the resolved Message, and the
            // object built below crosses them back, so Solution gets Solution and ErrorMessage
            // gets Message.
            var solution = dbErrorText;
            try {
                var errorInfo = dbErrorText.ToErrorInfo();
                // The cast selects the CultureInfo overload of Resolve. A null decode result
                // leaves resolved null, and the Show check then throws into the catch below.
                var resolved = errorInfo?.Resolve((CultureInfo)null);
                if (!resolved.Show) {
                    return null;
                }
                errorMessage = resolved.Solution;
                solution = resolved.Message;
                // This flag is set last, so it stays false whenever resolution throws.
                skippedFilesWarning = errorInfo.IsSkippedFileWarning();
            } catch (Exception e) {
                Tracer.Warn($"Failed to resolve error info {dbErrorText}.", e, typeof(CmcMapper));
            }
            // If decoding failed, Solution is empty and ErrorMessage carries the raw stored text.
            return new EndpointError {
                Solution = errorMessage,
                ErrorMessage = solution
            };
        }
    }
}
