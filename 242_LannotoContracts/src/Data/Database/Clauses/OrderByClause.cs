/*
 * One ORDER BY item: a field name, a sort direction and a comparison mode that decides how the
 * field is compared when sorting.
 */
using Lannoto.Contracts.Data.Database.Enums;

namespace Lannoto.Contracts.Data.Database.Clauses
{
    public struct OrderByClause
    {
        public string FieldName;
        public Sorting SortOrder;
        public ComparisonMode ComparisonMode;

        /// <summary>
        /// Sorts ascending with the SQLite default comparison unless told otherwise.
        /// </summary>
        public OrderByClause(string field, ComparisonMode comparisonMode = ComparisonMode.SqliteDefault)
        {
            FieldName = field;
            SortOrder = Sorting.Ascending;
            ComparisonMode = comparisonMode;
        }

        public OrderByClause(string field, Sorting order, ComparisonMode comparisonMode = ComparisonMode.SqliteDefault)
        {
            FieldName = field;
            SortOrder = order;
            ComparisonMode = comparisonMode;
        }
    }
}
