/*
 * Converts item-level restore data between the UI Brief DTOs and the file-level restore contracts.
 * Virtual disk info and restore results go out to the UI, and list, open and extract requests come
 * back in. Error messages in a restore result pass through ErrorNotificationMapper together with
 * the supplied log provider.
 */
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Mappers;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.UI.Service.Interface.Dto;
using System.Collections.Generic;

namespace Lannoto.UI.Service.Mappers
{
    /// <summary>
    /// Holds only static methods, so it is never instantiated for use.
    /// </summary>
    public class ItemLevelRestoreMapper
    {
        #region Mapping to Brief
        public static VirtualDiskInfoBrief Map(VirtualDiskInfo itemLevelRestoreRemoteConsoleVirtualDiskInfo)
        {
            return new VirtualDiskInfoBrief
                {
                VirtualDiskId = itemLevelRestoreRemoteConsoleVirtualDiskInfo.VirtualDiskid,
                VirtualDiskPath = itemLevelRestoreRemoteConsoleVirtualDiskInfo.VirtualDiskPath                                            
            };
        }

        /// <summary>
        /// The error message is turned into the UI notification form here; the remaining fields are
        /// copied unchanged.
        /// </summary>
        public static ItemLevelRestoreResultBrief Map(FileLevelRestoreResult itemLevelRestoreResult, ILogProvider logProvider)
        {
            return new ItemLevelRestoreResultBrief
                {
                Completed = itemLevelRestoreResult.Completed,
                CurrentProgress = itemLevelRestoreResult.CurrentProgress,
                EndOfResult = itemLevelRestoreResult.EndOfResult,
                    ErrorNotification =
                        ErrorNotificationMapper.Map(itemLevelRestoreResult.ErrorMessage, logProvider),
                MaxProgress = itemLevelRestoreResult.MaxProgress,
                Result = itemLevelRestoreResult.Result
            };
        }
        #endregion

        #region Mapping to Data Contract
        /// <summary>
        /// The explicit bool cast fails when Encrypted has no value, so callers must set it.
        /// HostType is cast to the config enum by its number, with no range check.
        /// </summary>
        public static ListVirtualDisk Map(ListVirtualDiskBrief virtualDiskBrief)
        {
            return new ListVirtualDisk
                {
                VirtualDiskPath = virtualDiskBrief.VirtualDiskPath,
                Encrypted = (bool)virtualDiskBrief.Encrypted,
                HostType = (Contracts.Data.Config.HostType)virtualDiskBrief.HostType,
                Timestamp = (string)virtualDiskBrief.Timestamp,
                Password = virtualDiskBrief.Password,
            };
        }

        /// <summary>
        /// Same conversions and casts as the list request, plus the Directory to open.
        /// </summary>
        public static OpenVirtualDisk Map(OpenVirtualDiskBrief openVirtualDiskBrief)
        {
            return new OpenVirtualDisk
                {
                VirtualDiskPath = openVirtualDiskBrief.VirtualDiskPath,
                Encrypted = (bool)openVirtualDiskBrief.Encrypted,
                HostType = (Contracts.Data.Config.HostType)openVirtualDiskBrief.HostType,
                Timestamp = (string)openVirtualDiskBrief.Timestamp,
                Password = openVirtualDiskBrief.Password,
                Directory = openVirtualDiskBrief.Directory
            };
        }

        /// <summary>
        /// The path/include pairs become a SortedList keyed by path. A duplicate path makes Add
        /// throw ArgumentException and a null path throws ArgumentNullException, and entries end up
        /// ordered by the default string comparer.
        /// </summary>
        public static ExtractRuleset Map(ExtractRulesetBrief extractRulesetBrief)
        {
            var rulesetBrief = new SortedList<string, bool>();

            foreach (var rulesetPair in extractRulesetBrief.Ruleset)
            {
                rulesetBrief.Add(rulesetPair.Path, rulesetPair.Include);
            }

            return new ExtractRuleset
                {
                Destination = extractRulesetBrief.Destination,
                    Ruleset = rulesetBrief,
                VirtualDiskId = extractRulesetBrief.VirtualDiskId,
                    Domain = extractRulesetBrief.Domain,
                Username = extractRulesetBrief.Username,
                Password = extractRulesetBrief.Password
            };
        }
        #endregion
    }
}
