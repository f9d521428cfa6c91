/*
 * Restore kinds; Unknown is zero, so an unset field of this type reads as Unknown.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
    public enum RestoreType
    {
        Unknown,
        VirtualMachine,
        VHD,
        FileLevelRestore,
        FullOrVolumes
    }
}
