/*
 * Import path test results: NotFound is zero, WrongKey one, Success two.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public enum TestImportPathReturn
    {
        NotFound,
        WrongKey,
        Success,
    }
}
