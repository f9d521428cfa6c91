/*
 * Records whether a check ran and, if so, whether its file was found.
 */
namespace Lannoto.Providers.Controllers.Common.Contracts
{
    internal enum CdpBackupTypeQaCheck
    {
        NotChecked,
        FileNotFound,
        FileFound
    }
}
