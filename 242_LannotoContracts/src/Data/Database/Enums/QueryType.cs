/*
 * The kind of statement a query builds, including insert-or-ignore and insert-or-replace.
 */
namespace Lannoto.Contracts.Data.Database.Enums
{
    public enum QueryType
    {
        Select,
        Insert,
        InsertOrIgnore,
        Update,
        Delete,
        InsertOrReplace
    };
}
