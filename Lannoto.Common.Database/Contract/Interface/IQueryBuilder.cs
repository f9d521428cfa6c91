using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Clauses;
using Lannoto.Common.Database.Contract.Enums;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Common.Database.Contract.Interface
{
    /// <summary>
    /// Collects the parts of one statement and writes it, with its values as parameters, into the
    /// command it was made for when BuildCommand is called.
    /// </summary>
    public interface IQueryBuilder
    {
        QueryType QueryType { get; set; }

        bool Distinct { get; set; }

        /// <summary>
        /// Row limit; 0 means none. LimitClause, when set, wins.
        /// </summary>
        int LimitRecords { get; set; }

        LimitClause? LimitClause { get; set; }

        /// <summary>
        /// Column values for Insert and Update.
        /// </summary>
        Dictionary<FieldProperty, object> Updates { get; set; }

        void SelectFromTable(string table);

        void SelectAllColumns();

        void SelectColumn(string column);

        void SelectColumns(params string[] columns);

        /// <summary>
        /// Selects COUNT(*) instead of columns.
        /// </summary>
        void SelectCount();

        /// <summary>
        /// Adds a condition on level 0. nextLogicOperator joins it to the next condition of the
        /// same level.
        /// </summary>
        void AddWhere(string column, Comparison comparison, object value, ComparisonMode mode = ComparisonMode.AddQuotations, LogicOperator nextLogicOperator = LogicOperator.And);

        /// <summary>
        /// Adds a condition to a level opened with AddWhereLevel; each level is bracketed.
        /// </summary>
        void AddWhere(string column, Comparison comparison, object value, int level, ComparisonMode mode = ComparisonMode.AddQuotations, LogicOperator nextLogicOperator = LogicOperator.And);

        void AddWhere(string column, Comparison comparison, object value, int level, LogicOperator nextLogicOperator);

        /// <summary>
        /// Opens a bracketed level of conditions, joined to the conditions before it with
        /// levelLogicOperator.
        /// </summary>
        void AddWhereLevel(int level, LogicOperator levelLogicOperator = LogicOperator.And);

        /// <summary>
        /// Joins toTable on toTable.toField (comparison) fromTable.fromField.
        /// </summary>
        void AddJoin(JoinType joinType, string toTable, FieldProperty toField, Comparison comparison, string fromTable, FieldProperty fromField, ComparisonMode mode = ComparisonMode.AddQuotations);

        void AddOrderBy(string column, Sorting sorting, ComparisonMode mode = ComparisonMode.AddQuotations);

        void BuildCommand();
    }
}
