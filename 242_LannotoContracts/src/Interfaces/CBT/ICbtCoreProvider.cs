/*
 * Controls changed-block tracking: it is set up with a driver installer, torn down by
 * UninitializeFilter, and keeps per-drive information in DriveIndex.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.CBT;

public interface ICbtCoreProvider
{
    /// <summary>
    /// Returns, through the out parameter, a dictionary from string keys to lists of strings for
    /// the virtual disks tracked in the job's group.
    /// </summary>
    void PreprocessVirtualDisksForCbt(Job job, out Dictionary<string, List<string>> virtualDisksTrackedInJobGroup);
    /// <summary>
    /// Initiate cbt map(windows filter) service with the specified driver installer implementation
    /// </summary>
    /// <param name="driverInstaller"></param>
    void InitialiseProvider(ICbtDriverInstaller driverInstaller);
    void UninitializeFilter();

    bool FaultedState { get; }

    CbtSafeDictionary<string, CbtDriveInfo> DriveIndex { get; }

    string CustomerEmail { get; }

    string DriverVersionInfo { get; }

    void WaitForCbtQueueDrain();
    bool PerformSanityChecks(ILogProvider logProvider);
}
