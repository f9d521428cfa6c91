/*
 * Aggregate functions a query can apply, from Sum and Count to GroupConcat.
 */
namespace Lannoto.Contracts.Data.Database.Enums
{
    public enum AggregationType
    {
        Sum,
        Count,
        Max,
        Min,
        Average,
        Total,
        GroupConcat
    };
}
