/*
 * Operators a query condition can use: equality, ordering, Like, In, their negations, and IsNot.
 */
namespace Lannoto.Contracts.Data.Database.Enums
{
    public enum Comparison
    {
        Equals,
        NotEquals,
        Like,
        NotLike,
        GreaterThan,
        GreaterOrEquals,
        LessThan,
        LessOrEquals,
        In,
        NotIn,
        InCaseSensitivity,
        NotInCaseSensitivity,
        IsNot
    };
}
