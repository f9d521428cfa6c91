/*
 * Ways a Hyper-V configuration is used; FileLevelRestore is the only one.
 */
namespace Lannoto.Contracts.Data.HyperV
{
    public enum HyperVConfigUsageType
    {
        FileLevelRestore
    }
}
