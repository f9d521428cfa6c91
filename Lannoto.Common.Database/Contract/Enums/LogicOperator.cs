namespace Lannoto.Common.Database.Contract.Enums
{
    /// <summary>
    /// Joins a where condition to the next one on its level, or a level to the ones before it.
    /// </summary>
    public enum LogicOperator
    {
        And,
        Or
    }
}
