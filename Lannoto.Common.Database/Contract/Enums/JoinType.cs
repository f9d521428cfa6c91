/*
 * Kind of join for a query builder; Inner is its only member.
 */
namespace Lannoto.Common.Database.Contract.Enums
{
    public enum JoinType
    {
        Inner
    }
}
