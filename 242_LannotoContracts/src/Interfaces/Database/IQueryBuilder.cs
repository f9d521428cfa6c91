/*
 * Builds one SQL query step by step. The caller sets QueryType, picks columns and tables, then
 * adds joins, where clauses, ordering, grouping and having clauses, and finally calls BuildQuery
 * for the SQL string. Where and having clauses can sit on numbered levels, each level joined by a
 * LogicOperator set through AddWhereLevel. Each clause carries the operator linking it to the next
 * clause, which is And by default. Comparison modes default to SqliteDefault.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;

namespace Lannoto.Contracts.Interfaces.Database
{
    public interface IQueryBuilder
    {
        QueryType QueryType { get; set; }
        bool Distinct { get; set; }
        bool ReturnIdentity { get; set; }

        /// <summary>
        /// Updates and Inserts are dictionaries keyed by string that hold the values for update and
        /// insert queries.
        /// </summary>
        Dictionary<string, object> Updates { get; set; }
        Dictionary<string, object> Inserts { get; set; }

        /// <summary>
        /// LimitRecords is a plain count, while LimitClause is a full clause object. Both can be
        /// set independently.
        /// </summary>
        int LimitRecords { get; set; }

        LimitClause LimitClause { get; set; }
        List<string> SelectedColumns { get; }
        List<string> SelectedTables { get; }

        void SelectAllColumns();
        void SelectCount();
        void SelectColumn(string column);
        void SelectColumns(params string[] columns);
        void SelectFromTable(string table);
        void SelectFromTables(params string[] tables);

        void AddJoin(JoinClause newJoin);
        void AddJoin(JoinType join, string toTableName, string toColumnName, Comparison @operator, string fromTableName,
            string fromColumnName, ComparisonMode caseSensitivity = ComparisonMode.SqliteDefault);
        void AddWhere(WhereClause clause);
        void AddWhere(WhereClause clause, int level);
        void AddWhereLevel(int level, LogicOperator levelLogicOperator);
        /// <summary>
        /// The overloads accept the field as a string, a FieldProperty or an enum value, and the
        /// compare value as an object or a ColumnProperty. The overloads that take a level put the
        /// clause on that level, and the field-based ones return a WhereClause.
        /// </summary>
        WhereClause AddWhere(string field, Comparison @operator, object compareValue, ComparisonMode caseSensitivity = ComparisonMode.SqliteDefault, LogicOperator nextLogicOperator = LogicOperator.And);

        WhereClause AddWhere(FieldProperty field, Comparison @operator, object compareValue,
            LogicOperator nextLogicOperator = LogicOperator.And);
        /// <summary>
        /// This is the only where variant whose compare value is a string, and it requires
        /// caseSensitivity.
        /// </summary>
        WhereClause AddWhereQuery(string field, Comparison @operator, string compareValue, ComparisonMode caseSensitivity, LogicOperator nextLogicOperator = LogicOperator.And);
        /// <summary>
        /// The enum overloads have no default for caseSensitivity and take no nextLogicOperator
        /// parameter.
        /// </summary>
        WhereClause AddWhere(System.Enum field, Comparison @operator, object compareValue, ComparisonMode caseSensitivity); 
        WhereClause AddWhere(string field, Comparison @operator, object compareValue, int level, ComparisonMode caseSensitivity,
            LogicOperator nextLogicOperator = LogicOperator.And);

        WhereClause AddWhere(string field, Comparison @operator, ColumnProperty compareValue, ComparisonMode caseSensitivity,
            LogicOperator nextLogicOperator = LogicOperator.And);

        WhereClause AddWhere(System.Enum field, Comparison @operator, ColumnProperty compareValue, ComparisonMode caseSensitivity);
        WhereClause AddWhere(string field, Comparison @operator, ColumnProperty compareValue, int level, ComparisonMode caseSensitivity,
            LogicOperator nextLogicOperator = LogicOperator.And);

        void AddOrderBy(OrderByClause clause);
        void AddOrderBy(System.Enum field, Sorting order, ComparisonMode comparisonMode = ComparisonMode.SqliteDefault);
        /// <summary>
        /// Sorting defaults to Ascending for string fields, but the enum overload requires it.
        /// </summary>
        void AddOrderBy(string field, Sorting order = Sorting.Ascending, ComparisonMode comparisonMode = ComparisonMode.SqliteDefault);
        void GroupBy(params GroupByClause[] columns);

        void AddHaving(WhereClause clause);
        void AddHaving(WhereClause clause, int level);
        /// <summary>
        /// These Build helpers return field expressions, formatted dates or aggregations, each with
        /// an optional alias. BuildField returns an object rather than a string.
        /// </summary>
        string BuildFormattedDateField(string field, DateFormat dateFormat, string alias = null);
        string BuildAggregation(string field, AggregationType aggregationType, string alias = null);
        object BuildField(string value);
        WhereClause AddHaving(string field, Comparison @operator, object compareValue, ComparisonMode caseSensitivity,
            LogicOperator nextLogicOperator = LogicOperator.And);
        WhereClause AddHaving(System.Enum field, Comparison @operator, object compareValue, ComparisonMode caseSensitivity);
        WhereClause AddHaving(string field, Comparison @operator, object compareValue, int level, ComparisonMode caseSensitivity,
            LogicOperator nextLogicOperator = LogicOperator.And);
        /// <summary>
        /// The compiler fills callerMemberName with the calling member's name through
        /// CallerMemberName, unless a value is passed.
        /// </summary>
        string BuildQuery([CallerMemberName] string callerMemberName = "");
    }
}
