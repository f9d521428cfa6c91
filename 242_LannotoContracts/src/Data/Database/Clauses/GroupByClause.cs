/*
 * One GROUP BY field together with its comparison mode, which defaults to SqliteDefault when
 * omitted.
 */
using Lannoto.Contracts.Data.Database.Enums;

namespace Lannoto.Contracts.Data.Database.Clauses
{
    public struct GroupByClause
    {
        public string FieldName;
        public ComparisonMode ComparisonMode;

        public GroupByClause(string field, ComparisonMode comparisonMode = ComparisonMode.SqliteDefault)
        {
            FieldName = field;
            ComparisonMode = comparisonMode;
        }
    }
}
