/*
 * Declares applying downloaded backup settings while reporting into caller-supplied progress
 * containers. It also reconciles VM records and backup settings after changes from the UI or
 * manual product changes. The reconciling methods work inside a caller's IConfigUow.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.MspConfigurationProvider
{
    public interface IMspConfigurationProvider
    {
        void DownloadAndApplyBackupSettings(List<ProgressContainer> progressContainers);
        /// <summary>
        /// oneOrMoreVmsUpdated is an out flag the caller reads after the call. The exclude list is
        /// optional and defaults to null.
        /// </summary>
        void HandleVmsOverridenByUiChanges(IConfigUow uow, IEnumerable<IVirtualMachineBase> virtualMachines, out bool oneOrMoreVmsUpdated, List<string> overriddenByUserExcludeList = null);
        void HandleBackupSettingsOverridenByUiChanges(IConfigUow uow, Dictionary<string, VirtualMachineBackupSettingsDei> virtualMachineBackupSettings);
        void SetTemplateStatusToOverriddenByManualProductChanges(IConfigUow uow, List<string> virtualMachineDbIds);
    }
}
