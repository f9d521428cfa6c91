namespace Lannoto.Common.Database.Contract.Enums
{
    /// <summary>
    /// The SQL dialect a query builder writes.
    /// </summary>
    public enum DatabaseType
    {
        Sqlite
    }
}
