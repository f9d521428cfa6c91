/*
 * Sort direction of an ORDER BY column: Descending writes DESC, Ascending ASC.
 */
namespace Lannoto.Common.Database.Contract.Enums
{
    public enum Sorting
    {
        Ascending,
        Descending
    }
}
