/*
 * Kinds of table join a query can use, plus Custom.
 */
namespace Lannoto.Contracts.Data.Database.Enums
{
    public enum JoinType
    {
        InnerJoin,
        OuterJoin,
        LeftJoin,
        RightJoin,
        Custom,
    };
}
