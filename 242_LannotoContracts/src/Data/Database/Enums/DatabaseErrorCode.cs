namespace Lannoto.Contracts.Data.Database.Enums
{
    /// <summary>
    /// Error codes that a database provider's exceptions carry (<c>DbException.ErrorCode</c>).
    /// SQLite reports a missing table with its generic error code, SQLITE_ERROR (1).
    /// </summary>
    public enum DatabaseErrorCode
    {
        NoSuchTable = 1
    }
}
