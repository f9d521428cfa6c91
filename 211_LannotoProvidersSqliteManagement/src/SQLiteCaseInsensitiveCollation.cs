/*
 * Defines a SQLite collation, declared under the name CUSTOMNOCASE, that orders text by ordinal
 * comparison while ignoring letter case.
 */
using System;
using System.Data.SQLite;

namespace Lannoto.Providers.SqliteManagement
{
    /// <summary>
    ///     Custom sqlite function
    /// </summary>
    [SQLiteFunction(Name = "CUSTOMNOCASE", FuncType = FunctionType.Collation)]
    public class SQLiteCaseInsensitiveCollation : SQLiteFunction
    {
        public override int Compare(string x, string y)
        {
            // Returns negative, zero or positive like string.Compare, so "abc" and "ABC" compare
            // as equal (0).
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
