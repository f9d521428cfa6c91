/*
 * Logical operators that link query conditions: And, Or and AndNot.
 */
namespace Lannoto.Contracts.Data.Database.Enums
{
    public enum LogicOperator
    {
        And,
        Or,
        AndNot
    }
}
