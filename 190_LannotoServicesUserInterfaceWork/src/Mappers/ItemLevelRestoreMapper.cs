/*
 * Translates between the worker's item-level restore contract types and the UI DTOs through static
 * overloads of Map that share no state. Disk info and restore results become brief DTOs for the
 * UI. List, open and extract requests coming from the UI become contract objects. Each overload
 * copies fields one for one, with an enum cast in two overloads and a ruleset re-shaped in the
 * last.
 */
namespace Lannoto.Services.UserInterface.Worker.Mappers;

using System.Collections.Generic;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;

public class ItemLevelRestoreMapper
{
    public static VirtualDiskInfoBrief Map(VirtualDiskInfo itemLevelRestoreRemoteConsoleVirtualDiskInfo)
    {
        return new VirtualDiskInfoBrief
        {
            VirtualDiskId   = itemLevelRestoreRemoteConsoleVirtualDiskInfo.VirtualDiskid,
            VirtualDiskPath = itemLevelRestoreRemoteConsoleVirtualDiskInfo.VirtualDiskPath
        };
    }

    public static ItemLevelRestoreResultBrief Map(FileLevelRestoreResult itemLevelRestoreResult)
    {
        return new ItemLevelRestoreResultBrief
        {
            Completed       = itemLevelRestoreResult.Completed,
            CurrentProgress = itemLevelRestoreResult.CurrentProgress,
            EndOfResult     = itemLevelRestoreResult.EndOfResult,
            ErrorNotification = ErrorNotificationMapper.Map(
                itemLevelRestoreResult.ErrorMessage,
                Utilities.ProductName
            ),
            MaxProgress = itemLevelRestoreResult.MaxProgress,
            Result      = itemLevelRestoreResult.Result
        };
    }

    public static ListVirtualDisk Map(ListVirtualDiskBrief virtualDiskBrief)
    {
        return new ListVirtualDisk
        {
            VirtualDiskPath = virtualDiskBrief.VirtualDiskPath,
            Encrypted       = virtualDiskBrief.Encrypted,
            HostType        = (HostType)virtualDiskBrief.HostType,
            Timestamp       = virtualDiskBrief.Timestamp,
            Password        = virtualDiskBrief.Password
        };
    }

    public static OpenVirtualDisk Map(OpenVirtualDiskBrief openVirtualDiskBrief)
    {
        return new OpenVirtualDisk
        {
            VirtualDiskPath = openVirtualDiskBrief.VirtualDiskPath,
            Encrypted       = openVirtualDiskBrief.Encrypted,
            HostType        = (HostType)openVirtualDiskBrief.HostType,
            Timestamp       = openVirtualDiskBrief.Timestamp,
            Password        = openVirtualDiskBrief.Password,
            Directory       = openVirtualDiskBrief.Directory
        };
    }

    public static ExtractRuleset Map(ExtractRulesetBrief extractRulesetBrief)
    {
        // SortedList keeps the rules ordered by path with the default string comparer, so rules
        // for "b" and "a" come out as "a", then "b", whatever order the DTO sent them in.
        var sortedList = new SortedList<string, bool>();
        // SortedList.Add throws ArgumentException when two rules share a path and
        // ArgumentNullException for a null path, so one bad entry fails the whole mapping.
        foreach (var rulesetPair in extractRulesetBrief.Ruleset)
            sortedList.Add(rulesetPair.Path, rulesetPair.Include);
        return new ExtractRuleset
        {
            Destination   = extractRulesetBrief.Destination,
            Ruleset       = sortedList,
            VirtualDiskId = extractRulesetBrief.VirtualDiskId,
            Domain        = extractRulesetBrief.Domain,
            Username      = extractRulesetBrief.Username,
            Password      = extractRulesetBrief.Password
        };
    }
}
