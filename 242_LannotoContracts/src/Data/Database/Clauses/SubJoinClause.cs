using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database.Enums;

namespace Lannoto.Contracts.Data.Database.Clauses
{
    /// <summary>
    /// One extra join condition, linked to the rest by LogicOperator. Being a struct, copies share
    /// the WhereClauses list.
    /// </summary>
    public struct SubJoinClause
    {
        // One AND/OR statement. Used when there should only be two arguments.
        public LogicOperator LogicOperator;

        /// <summary>
        /// The table name in the FROM clause.
        /// </summary>
        public string FromTable;
        /// <summary>
        /// The field name in the FROM clause.
        /// </summary>
        public string FromColumn;

        /// <summary>
        /// The comparison operator.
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
        /// SqlLiteStatementMaker Integration
        /// </summary>
        public ComparisonMode CaseSensitivity;

        /// <summary>
        /// As in JoinClause, the "to" arguments come before the "from" arguments.
        /// </summary>
        public SubJoinClause(LogicOperator join, string toTableName, string toColumnName, Comparison @operator, string fromTableName, string fromColumnName, ComparisonMode caseSensitivity)
        {
            LogicOperator = join;
            FromTable = fromTableName;
            FromColumn = fromColumnName;
            ComparisonOperator = @operator;
            ToTable = toTableName;
            ToColumn = toColumnName;
            WhereClauses = new List<WhereClause>();
            CaseSensitivity = caseSensitivity;
        }

        /// <summary>
        /// Add a WHERE clause to the join.
        /// </summary>
        /// <param name="clause">The where clause.</param>
        public void AddWhereClause(WhereClause clause)
        {
            // Only AND where clauses are accepted. Any other operator throws and nothing is added.
            if (clause.LogicOperator != LogicOperator.And)
            {
                throw new Exception("ALTERR_STUB_SA");
            }

            WhereClauses.Add(clause);
        }
    }
}
