using System;
using System.Data.SQLite;

namespace Lannoto.Contracts.DataBehaviors
{
    /// <summary>
    /// Registers the collation under the name CUSTOMNOCASE, so SQL can use COLLATE CUSTOMNOCASE.
    /// The class is internal, so it is registered from inside this assembly.
    /// </summary>
    [SQLiteFunction(Name = "CUSTOMNOCASE", FuncType = FunctionType.Collation)]
    class SQLiteCaseInsensitiveCollation : SQLiteFunction
    {
        /// <summary>
        /// Returns a case insensitive comparison between two strings.
        /// </summary>
        /// <param name="x">First string</param>
        /// <param name="y">Second string</param>
        /// <returns>Case insensitive comparison result.</returns>
        public override int Compare(string x, string y)
        {
            // OrdinalIgnoreCase compares characters with case folded but ignores culture, so
            // "FILE" equals "file" on every machine. A null sorts before any string, and two nulls
            // are equal.
            return String.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
