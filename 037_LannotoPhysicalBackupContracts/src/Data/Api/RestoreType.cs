/*
 * Restore targets, virtual machine or VHD, with Unknown as the zero default.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public enum RestoreType
    {
        Unknown = 0,
        VirtualMachine = 1,
        VHD = 2
    }
}
