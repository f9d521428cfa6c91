/*
 * Sort order for query results; Ascending has value 0, so it is the default.
 */
namespace Lannoto.Contracts.Data.Database.Enums
{
    public enum Sorting
    {
        Ascending,
        Descending
    }
}
