namespace Lannoto.Common.Database.Contract.Enums
{
    /// <summary>
    /// The statement a query builder writes; SELECT and INSERT are synonyms of Select and Insert.
    /// </summary>
    public enum QueryType
    {
        Select,
        SELECT = Select,
        Insert,
        INSERT = Insert,
        Update,
        Delete
    }
}
