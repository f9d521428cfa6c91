/*
 * Finds virtual machines in a backup location that can be restored and returns restore details for
 * each. Methods come in general and Local pairs: the Specific variants narrow the result by
 * configured host VMs or cluster identifiers, the All variants take an isConfigured flag, and the
 * FromPaths variants start from given VM folder paths.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.BackupData;

public interface IRestoreableBackupDataLocator
{
    /// <summary>
    /// The filter dictionary, the filter list and the logger default to null, so callers can omit
    /// them; isPrimary defaults to true.
    /// </summary>
    List<VirtualMachineRestoreDetails> GetSpecificVirtualMachinesAvailableForRestore(BackupLocation location, bool isPrimary = true,
        Dictionary<Host, VirtualMachine> configuredHostVms = null, List<ClusterVmIdentifier> configuredVmsToInclude = null, ILogProvider logProvider = null);

    List<VirtualMachineRestoreDetails> GetAllVirtualMachinesAvailableForRestore(BackupLocation location,
        bool isPrimary, bool isConfigured, ILogProvider logProvider = null);

    List<VirtualMachineRestoreDetails> GetSpecificLocalVirtualMachinesAvailableForRestore(BackupLocation location, bool isPrimary = true,
        Dictionary<Host, VirtualMachine> configuredHostVms = null, List<ClusterVmIdentifier> configuredVmsToInclude = null, ILogProvider logProvider = null);

    List<VirtualMachineRestoreDetails> GetAllLocalVirtualMachinesAvailableForRestore(BackupLocation location,
        bool isPrimary, bool isConfigured, ILogProvider logProvider = null);

    List<VirtualMachineRestoreDetails> GetLocalRestorableVirtualMachinesFromPaths(BackupLocation location, IEnumerable<string> vmFolderPaths, ILogProvider logProvider = null);

    List<VirtualMachineRestoreDetails> GetRestorableVirtualMachinesFromPaths(BackupLocation location,
        List<string> vmFolderPaths, ILogProvider logProvider = null);
}
