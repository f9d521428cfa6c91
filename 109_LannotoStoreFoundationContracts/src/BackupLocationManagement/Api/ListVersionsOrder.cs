/*
 * Ordering choices for listing object versions, including a Default member.
 */
namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public enum ListVersionsOrder
    {
        Default,
        Ascending,
        Descending
    }
}
