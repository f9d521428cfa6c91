/*
 * Read-only sandbox restore setting lookups by setting id, backup schedule id or virtual machine
 * database id. Each lookup carries an includeRemovedHosts flag that defaults to false.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface ISandboxRestoreSettingsRead
    {
        SandboxRestoreSetting Get(string sandboxRestoreId, bool includeRemovedHosts = false);
        IEnumerable<SandboxRestoreSetting> Get(bool includeRemovedHosts = false);
        SandboxRestoreSetting GetByBackupScheduleId(string backupScheduleId, bool includeRemovedHosts = false);
        IEnumerable<SandboxRestoreSetting> GetByVirtualMachineDbId(string virtualMachineDbId, bool includeRemovedHosts = false);
        /// <summary>
        /// Subscriptions map each setting to a list of strings. The two overloads differ only in
        /// whether the settings to map are passed in by the caller.
        /// </summary>
        Dictionary<SandboxRestoreSetting, List<string>> GetSandboxRestoreScheduleSubscriptions();
        Dictionary<SandboxRestoreSetting, List<string>> GetSandboxRestoreScheduleSubscriptions(List<SandboxRestoreSetting> settings);
    }
}
