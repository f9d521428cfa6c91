/*
 * Chooses SQLite's default comparison or an ordinal, case-insensitive string comparison.
 */
namespace Lannoto.Contracts.Data.Database.Enums
{
    public enum ComparisonMode
    {
        SqliteDefault,
        OrdinalIgnoreCase
    }
}
