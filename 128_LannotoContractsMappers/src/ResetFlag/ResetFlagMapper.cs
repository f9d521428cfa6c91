using Lannoto.Vmb.SharedContracts.Data.Config;
using ConfigCacheResetFlag = Lannoto.Contracts.Data.ConfigCache.ResetFlag;

namespace Lannoto.Contracts.Mappers.ResetFlag;

/// <summary>
/// Converts reset flags between the shared config contract and the config cache contract; both
/// directions copy the same fifteen properties, so a property added to either type must be added to
/// both methods.
/// </summary>
public static class ResetFlagMapper
{
    public static ConfigCacheResetFlag ToResetFlag(this Vmb.SharedContracts.Data.Config.ResetFlag r)
    {
        // Null input maps to null rather than throwing, so callers can pass through an absent flag
        // unchanged.
        if (r == null)
        {
            return null;
        } 

        return new ConfigCacheResetFlag()
        {
            ClusterId = r.ClusterId,
            VirtualMachineSystemId = r.VirtualMachineSystemId,
            LocationType = r.LocationType,
            BackupTaken = r.BackupTaken,
            ForceReset = r.ForceReset,
            IsPrimaryLocation = r.IsPrimaryLocation,
            LastBackupVersionFormat = r.LastBackupVersionFormat,
            LocalLocationDirectory = r.LocalLocationDirectory,
            LocalLocationVolumeSerialNumber = r.LocalLocationVolumeSerialNumber,
            NetworkLocationUncPath = r.NetworkLocationUncPath,
            ResetPermissionGranted = r.ResetPermissionGranted,
            ResetRequired = r.ResetRequired,
            ResetRequiredReason = r.ResetRequiredReason,
            ServerLocationAddress = r.ServerLocationAddress,
            ServerLocationUserName = r.ServerLocationUserName
        };
    }

    /// <summary>
    /// Same method name as the other overload; the extension receiver's type picks the direction.
    /// </summary>
    public static Vmb.SharedContracts.Data.Config.ResetFlag ToResetFlag(this ConfigCacheResetFlag r)
    {
        if (r == null)
        {
            return null;
        }

        // Mirror of the forward mapping; keep the property list identical so a round trip
        // preserves every field.
        return new Vmb.SharedContracts.Data.Config.ResetFlag()
        {
            ClusterId = r.ClusterId,
            VirtualMachineSystemId = r.VirtualMachineSystemId,
            LocationType = r.LocationType,
            BackupTaken = r.BackupTaken,
            ForceReset = r.ForceReset,
            IsPrimaryLocation = r.IsPrimaryLocation,
            LastBackupVersionFormat = r.LastBackupVersionFormat,
            LocalLocationDirectory = r.LocalLocationDirectory,
            LocalLocationVolumeSerialNumber = r.LocalLocationVolumeSerialNumber,
            NetworkLocationUncPath = r.NetworkLocationUncPath,
            ResetPermissionGranted = r.ResetPermissionGranted,
            ResetRequired = r.ResetRequired,
            ResetRequiredReason = r.ResetRequiredReason,
            ServerLocationAddress = r.ServerLocationAddress,
            ServerLocationUserName = r.ServerLocationUserName
        };
    }
}
