/*
 * Converts reset-flag records between two contract shapes in both directions, copying each field
 * across one to one. Location type and backup version format are cast by numeric value, while the
 * reset reason goes through ByName, which matches enum members by name instead. Both conversions
 * return null for null input.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using ConfigCacheResetFlag = Lannoto.Contracts.Data.ConfigCache.ResetFlag;

namespace Lannoto.Contracts.Mappers.ResetFlag;

public static class ResetFlagMapper
{
    /// <summary>
    /// Both overloads share a name; the compiler picks one by the static type of the receiver.
    /// </summary>
    public static ConfigCacheResetFlag ToResetFlag(this Data.Config.ResetFlag r)
    {
        if (r == null)
        {
            // A null record maps to null rather than throwing, so callers can convert an absent
            // entry directly.
            return null;
        } 

        // The enum casts below carry the underlying number across unchanged, so a value keeps its
        // number even if its name differs in the target enum.
        return new ConfigCacheResetFlag()
        {
            ClusterId = r.ClusterId,
            VirtualMachineSystemId = r.VirtualMachineSystemId,
            LocationType = (LocationType)r.LocationType,
            BackupTaken = r.BackupTaken,
            ForceReset = r.ForceReset,
            IsPrimaryLocation = r.IsPrimaryLocation,
            LastBackupVersionFormat = (Vmb.SharedContracts.Data.BackupData.BackupVersionFormat)r.LastBackupVersionFormat,
            LocalLocationDirectory = r.LocalLocationDirectory,
            LocalLocationVolumeSerialNumber = r.LocalLocationVolumeSerialNumber,
            NetworkLocationUncPath = r.NetworkLocationUncPath,
            ResetPermissionGranted = r.ResetPermissionGranted,
            ResetRequired = r.ResetRequired,
            ResetRequiredReason = ByName<Store.Contracts.ResetBackupReason>(r.ResetRequiredReason),
            ServerLocationAddress = r.ServerLocationAddress,
            ServerLocationUserName = r.ServerLocationUserName
        };
    }

    public static Data.Config.ResetFlag ToResetFlag(this ConfigCacheResetFlag r)
    {
        if (r == null)
        {
            return null;
        }

        return new Data.Config.ResetFlag()
        {
            ClusterId = r.ClusterId,
            VirtualMachineSystemId = r.VirtualMachineSystemId,
            LocationType = (Data.Config.LocationType)r.LocationType,
            BackupTaken = r.BackupTaken,
            ForceReset = r.ForceReset,
            IsPrimaryLocation = r.IsPrimaryLocation,
            LastBackupVersionFormat = (Data.BackupData.BackupVersionFormat)r.LastBackupVersionFormat,
            LocalLocationDirectory = r.LocalLocationDirectory,
            LocalLocationVolumeSerialNumber = r.LocalLocationVolumeSerialNumber,
            NetworkLocationUncPath = r.NetworkLocationUncPath,
            ResetPermissionGranted = r.ResetPermissionGranted,
            ResetRequired = r.ResetRequired,
            ResetRequiredReason = ByName<Data.Reset.ResetBackupReason>(r.ResetRequiredReason),
            ServerLocationAddress = r.ServerLocationAddress,
            ServerLocationUserName = r.ServerLocationUserName
        };
    }

    /// <summary>
    /// The two reset reason enums number their values differently, so the value is matched by
    /// name; a name the target lacks becomes its Unknown.
    /// </summary>
    private static T ByName<T>(System.Enum value) where T : struct
    {
        // A value whose name exists in T maps to T's member of that name, whatever its number; a
        // name T lacks becomes Unknown. An unnamed numeric value formats as digits, which TryParse
        // accepts as that number. Enum.Parse throws if T has no member named Unknown.
        return System.Enum.TryParse(value.ToString(), out T result) ? result : (T)System.Enum.Parse(typeof(T), "Unknown");
    }
}
