/*
 * Write side of sandbox restore settings on top of ISandboxRestoreSettingsRead. Create returns the
 * new id or ids. Update and delete take single items or batches, and hosts can be unassigned by
 * one id or many.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Dto;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface ISandboxRestoreSettings : ISandboxRestoreSettingsRead
    {
        string Create(SandboxRestoreSetting sandboxRestoreSetting);
        IEnumerable<string> Create(IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings);
        void UnassignHost(string hostId);
        /// <summary>
        /// Takes virtual machine briefs grouped under string keys. This is the same dictionary type
        /// that IVirtualMachines.GetScheduledVms returns.
        /// </summary>
        IEnumerable<SandboxRestoreSettingSafeBrief> GetBrief(Dictionary<string, List<SummaryVirtualMachineBaseBrief>> vms);
        void UnassignHost(IEnumerable<string> hostIds);
        void Update(SandboxRestoreSetting sandboxRestoreSettingId);
        void Update(IEnumerable<SandboxRestoreSetting> sandboxRestoreSettingIds);
        void Delete(string sandboxRestoreSettingId);
        void Delete(IEnumerable<string> sandboxRestoreSettingsIds);
    }
}
