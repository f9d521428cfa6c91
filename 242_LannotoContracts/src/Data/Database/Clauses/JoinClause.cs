using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database.Enums;

namespace Lannoto.Contracts.Data.Database.Clauses
{
    /// <summary>
    /// Describes one join in a query. It is a mutable struct, so copies share the WhereClauses and
    /// SubJoinClauses lists but not the scalar fields.
    /// </summary>
    public struct JoinClause
    {
        /// <summary>
        /// The type of Join to use.
        /// </summary>
        public JoinType JoinType;

        /// <summary>
        /// The table name in the FROM clause.
        /// </summary>
        public string FromTable;
        /// <summary>
        /// The field name in the FROM clause.
        /// </summary>
        public string FromColumn;

        /// <summary>
        /// The comparision operator.
        /// </summary>
        public Comparison ComparisonOperator;

        /// <summary>
        /// The table name in the TO clause.
        /// </summary>
        public string ToTable;
        /// <summary>
        /// The field name in the TO clause.
        /// </summary>
        public string ToColumn;

        /// <summary>
        /// Additional limiting WhereClauses.
        /// </summary>
        public List<WhereClause> WhereClauses;

        /// <summary>
        /// Additional join conditions.
        /// </summary>
        public List<SubJoinClause> SubJoinClauses;

        /// <summary>
        /// SqlLiteStatementMaker Integration
        /// </summary>
        public ComparisonMode CaseSensitivity;

        /// <summary>
        /// Builds a structured join. The "to" side comes before the "from" side in the parameter
        /// list but is stored in the matching fields, so argument order matters.
        /// </summary>
        public JoinClause(JoinType join, string toTableName, string toColumnName, Comparison @operator, string fromTableName, string fromColumnName, ComparisonMode caseSensitivity = ComparisonMode.SqliteDefault)
        {
            JoinType = join;
            FromTable = fromTableName;
            FromColumn = fromColumnName;
            ComparisonOperator = @operator;
            ToTable = toTableName;
            ToColumn = toColumnName;
            WhereClauses = new List<WhereClause>();
            SubJoinClauses = new List<SubJoinClause>();
            CaseSensitivity = caseSensitivity;
        }

        /// <summary>
        /// Builds a custom join whose raw text is carried in FromTable. The column, table and
        /// operator fields are placeholders here.
        /// </summary>
        public JoinClause(string raw)
        {
            JoinType = JoinType.Custom;
            FromTable = raw;
            FromColumn = null;
            ComparisonOperator = Comparison.Equals;
            ToTable = null;
            ToColumn = null;
            WhereClauses = new List<WhereClause>();
            SubJoinClauses = new List<SubJoinClause>();
            CaseSensitivity = ComparisonMode.SqliteDefault;
        }

        /// <summary>
        /// Add a WHERE clause to the join.
        /// </summary>
        /// <param name="clause">The where clause.</param>
        public void AddWhereClause(WhereClause clause)
        {
            // Only AND-joined clauses are accepted. Any other logic operator throws before the
            // list is touched.
            if (clause.LogicOperator != LogicOperator.And)
            {
                throw new Exception("ALTERR_STUB_SA");
            }

            WhereClauses.Add(clause);
        }

        /// <summary>
        /// Add additional join clause arguments
        /// </summary>
        /// <param name="toTableName">The table name in the TO clause.</param>
        /// <param name="toColumnName">The field name in the TO clause.</param>
        /// <param name="operator">The comparison operator.</param>
        /// <param name="fromTableName">The table name in the FROM clause.</param>
        /// <param name="fromColumnName">The column name in the FROM clause.</param>
        /// <param name="caseSensitivity">Whether this clause should be case sensitive or not.</param>
        /// <param name="and">Whether to use and/or use OR in the clause.</param>
        public JoinClause AddSubJoinClause(string toTableName, string toColumnName, Comparison @operator, string fromTableName, string fromColumnName, ComparisonMode caseSensitivity = ComparisonMode.SqliteDefault, bool and = true)
        {
            // Passing and=false records OR instead of AND for this extra condition.
            SubJoinClauses.Add(new SubJoinClause(and ? LogicOperator.And : LogicOperator.Or, toTableName, toColumnName, @operator, fromTableName, fromColumnName, caseSensitivity));
            // This returns a copy of the struct. The copy shares the same lists, so chaining still
            // adds to this join's sub-joins.
            return this;
        }
    }
}
