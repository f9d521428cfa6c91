/*
 * A caller sets table, columns, conditions, joins, ordering, values and limits in any order, and
 * nothing reaches the command until BuildCommand clears its parameters and rewrites its text from
 * the stored state, so it can be called again after changes. Values become parameters while the
 * text is written, which keeps each placeholder's number equal to its place in the parameter list.
 * Where conditions are grouped by level: within a level each condition's Next links it to the
 * following one, and AddWhereLevel sets the operator joining a level to the levels before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Lannoto.Common.Database.Contract.Clauses;
using Lannoto.Common.Database.Contract.Enums;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Common.Database.Builder
{
    /// <summary>
    /// Writes one SELECT, INSERT, UPDATE or DELETE into its command. Table and column names are
    /// written as given; every value becomes a parameter (@p0, @p1, ...), stored in the form
    /// ParseDataRow reads back: enums and booleans as numbers, Guids and TimeSpans as text.
    /// </summary>
    public class QueryBuilder : IQueryBuilder
    {
        private readonly IDbCommand command;
        private readonly DatabaseType databaseType;
        /// <summary>
        /// Empty means every column (*).
        /// </summary>
        private readonly List<string> columns = new List<string>();
        private readonly List<string> joins = new List<string>();
        private readonly List<string> orderBy = new List<string>();
        private readonly List<Where> wheres = new List<Where>();
        /// <summary>
        /// A level never set here joins with AND.
        /// </summary>
        private readonly SortedDictionary<int, LogicOperator> levels = new SortedDictionary<int, LogicOperator>();
        private string table;
        /// <summary>
        /// When set, the SELECT list is COUNT(*) and columns are ignored; SelectAllColumns clears
        /// it.
        /// </summary>
        private bool count;

        public QueryBuilder(IDbCommand command, DatabaseType databaseType)
        {
            this.command = command ?? throw new ArgumentNullException(nameof(command));
            this.databaseType = databaseType;
        }

        public QueryType QueryType { get; set; }

        public bool Distinct { get; set; }

        /// <summary>
        /// Zero or less writes no LIMIT; LimitClause, when set, takes precedence.
        /// </summary>
        public int LimitRecords { get; set; }

        /// <summary>
        /// For example skip 20, take 10 gives LIMIT 10 OFFSET 20.
        /// </summary>
        public LimitClause? LimitClause { get; set; }

        /// <summary>
        /// Columns and values for INSERT and UPDATE; both throw when this is null or empty.
        /// </summary>
        public Dictionary<FieldProperty, object> Updates { get; set; } = new Dictionary<FieldProperty, object>();

        public void SelectFromTable(string table)
        {
            this.table = table;
        }

        public void SelectAllColumns()
        {
            columns.Clear();
            count = false;
        }

        public void SelectColumn(string column)
        {
            columns.Add(column);
        }

        public void SelectColumns(params string[] columns)
        {
            this.columns.AddRange(columns);
        }

        public void SelectCount()
        {
            count = true;
        }

        public void AddWhere(string column, Comparison comparison, object value, ComparisonMode mode = ComparisonMode.AddQuotations, LogicOperator nextLogicOperator = LogicOperator.And)
        {
            AddWhere(column, comparison, value, 0, mode, nextLogicOperator);
        }

        public void AddWhere(string column, Comparison comparison, object value, int level, LogicOperator nextLogicOperator)
        {
            AddWhere(column, comparison, value, level, ComparisonMode.AddQuotations, nextLogicOperator);
        }

        public void AddWhere(string column, Comparison comparison, object value, int level, ComparisonMode mode = ComparisonMode.AddQuotations, LogicOperator nextLogicOperator = LogicOperator.And)
        {
            wheres.Add(new Where(column, comparison, value, level, mode, nextLogicOperator));
        }

        public void AddWhereLevel(int level, LogicOperator levelLogicOperator = LogicOperator.And)
        {
            // Setting a level twice keeps the last operator.
            levels[level] = levelLogicOperator;
        }

        public void AddJoin(JoinType joinType, string toTable, FieldProperty toField, Comparison comparison, string fromTable, FieldProperty fromField, ComparisonMode mode = ComparisonMode.AddQuotations)
        {
            // The text is fixed now; both sides are columns, so no parameters are made.
            joins.Add($"INNER JOIN {toTable} ON {toTable}.{toField.Name} {Operator(comparison)} {fromTable}.{fromField.Name}{Collate(mode)}");
        }

        public void AddOrderBy(string column, Sorting sorting, ComparisonMode mode = ComparisonMode.AddQuotations)
        {
            orderBy.Add(column + (sorting == Sorting.Descending ? " DESC" : " ASC"));
        }

        /// <summary>
        /// Replaces the command's text and parameters with this statement.
        /// </summary>
        public void BuildCommand()
        {
            if (string.IsNullOrEmpty(table))
            {
                throw new InvalidOperationException("No table selected");
            }
            // Clearing first restarts numbering at @p0, since AddParameter numbers from the
            // current count.
            command.Parameters.Clear();
            var sql = new StringBuilder();
            switch (QueryType)
            {
                case QueryType.Select:
                    // COUNT(*) wins over any selected columns; no columns means *.
                    sql.Append("SELECT ").Append(Distinct ? "DISTINCT " : "")
                        .Append(count ? "COUNT(*)" : columns.Count > 0 ? string.Join(", ", columns) : "*")
                        .Append(" FROM ").Append(table);
                    foreach (var join in joins)
                    {
                        sql.Append(' ').Append(join);
                    }
                    AppendWhere(sql);
                    if (orderBy.Count > 0)
                    {
                        sql.Append(" ORDER BY ").Append(string.Join(", ", orderBy));
                    }
                    AppendLimit(sql);
                    break;
                case QueryType.Insert:
                    // Names and parameters come from enumerating the same unchanged dictionary, so
                    // the nth name pairs with the nth value.
                    var values = RequireUpdates();
                    sql.Append("INSERT INTO ").Append(table)
                        .Append(" (").Append(string.Join(", ", values.Keys.Select(f => f.Name))).Append(')')
                        .Append(" VALUES (").Append(string.Join(", ", values.Values.Select(AddParameter))).Append(')');
                    break;
                case QueryType.Update:
                    // SET parameters are added before WHERE ones, matching their order in the
                    // text.
                    sql.Append("UPDATE ").Append(table).Append(" SET ")
                        .Append(string.Join(", ", RequireUpdates().Select(u => u.Key.Name + " = " + AddParameter(u.Value))));
                    // With no conditions no WHERE is written, so the statement covers every row of
                    // the table.
                    AppendWhere(sql);
                    break;
                case QueryType.Delete:
                    sql.Append("DELETE FROM ").Append(table);
                    AppendWhere(sql);
                    break;
            }
            command.CommandText = sql.ToString();
        }

        private Dictionary<FieldProperty, object> RequireUpdates()
        {
            if (Updates == null || Updates.Count == 0)
            {
                throw new InvalidOperationException($"{QueryType} on {table} needs column values in Updates");
            }
            return Updates;
        }

        /// <summary>
        /// Level 0 conditions first, then each other level in brackets, in level order.
        /// </summary>
        private void AppendWhere(StringBuilder sql)
        {
            var parts = new StringBuilder();
            // Levels run from lowest to highest whatever order the conditions were added in; a
            // level with no conditions never appears, even if AddWhereLevel set it.
            foreach (var level in wheres.Select(w => w.Level).Distinct().OrderBy(l => l))
            {
                var text = new StringBuilder();
                var inLevel = wheres.Where(w => w.Level == level).ToList();
                for (int i = 0; i < inLevel.Count; i++)
                {
                    if (i > 0)
                    {
                        // The earlier condition's Next decides, so the last condition's Next is
                        // unused.
                        text.Append(inLevel[i - 1].Next == LogicOperator.Or ? " OR " : " AND ");
                    }
                    text.Append(Condition(inLevel[i]));
                }
                if (parts.Length > 0)
                {
                    // The first level's operator is never used; a missing entry leaves And, the
                    // enum's default.
                    levels.TryGetValue(level, out var levelOperator);
                    parts.Append(levelOperator == LogicOperator.Or ? " OR " : " AND ");
                }
                // Example: a (level 0, Or), b (level 0) and c (level 1, AddWhereLevel(1, Or)) give
                // WHERE (a = @p0 OR b = @p1) OR (c = @p2).
                parts.Append('(').Append(text).Append(')');
            }
            if (parts.Length > 0)
            {
                sql.Append(" WHERE ").Append(parts);
            }
        }

        private string Condition(Where where)
        {
            // Value is ignored and no parameter is added.
            if (where.Comparison == Comparison.IsNull || where.Mode == ComparisonMode.NoValue)
            {
                return where.Column + " IS NULL";
            }
            if (where.Comparison == Comparison.In)
            {
                // Any enumerable other than a string gives one parameter per item, and a string or
                // single value gives one; an empty list writes IN ().
                var items = where.Value is IEnumerable list && !(where.Value is string) ? list.Cast<object>() : new[] { where.Value };
                return $"{where.Column} IN ({string.Join(", ", items.Select(AddParameter))})";
            }
            return $"{where.Column} {Operator(where.Comparison)} {AddParameter(where.Value)}{Collate(where.Mode)}";
        }

        private void AppendLimit(StringBuilder sql)
        {
            if (LimitClause.HasValue)
            {
                sql.Append(" LIMIT ").Append(LimitClause.Value.Take).Append(" OFFSET ").Append(LimitClause.Value.Skip);
            }
            else if (LimitRecords > 0)
            {
                sql.Append(" LIMIT ").Append(LimitRecords);
            }
        }

        private string AddParameter(object value)
        {
            var parameter = command.CreateParameter();
            // The name uses the count before adding, so parameters read @p0, @p1, ... in creation
            // order.
            parameter.ParameterName = "@p" + command.Parameters.Count;
            parameter.Value = ToDbValue(value);
            command.Parameters.Add(parameter);
            return parameter.ParameterName;
        }

        /// <summary>
        /// The stored form of a value; see the class summary.
        /// </summary>
        public static object ToDbValue(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case Enum e:
                    // ParseDataRow turns the number back into the enum.
                    return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                case bool b:
                    return b ? 1L : 0L;
                case Guid g:
                    return g.ToString();
                case TimeSpan t:
                    // Constant format, for example 1.02:03:04 for one day, two hours, three
                    // minutes and four seconds.
                    return t.ToString("c", CultureInfo.InvariantCulture);
                case DateTime d:
                    // Round-trip ISO 8601 text, which keeps the DateTimeKind.
                    return d.ToString("o", CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        private static string Operator(Comparison comparison)
        {
            switch (comparison)
            {
                case Comparison.NotEquals: return "<>";
                case Comparison.Is: return "IS";
                case Comparison.IsNot: return "IS NOT";
                case Comparison.GreaterThan: return ">";
                case Comparison.LessThan: return "<";
                case Comparison.LessEqual: return "<=";
                // Equals, its synonym and any comparison not listed give =.
                default: return "=";
            }
        }

        private static string Collate(ComparisonMode mode)
        {
            return mode == ComparisonMode.CaseInsensitive ? " COLLATE NOCASE" : "";
        }

        /// <summary>
        /// One condition kept until BuildCommand writes it; Next joins it to the following
        /// condition of the same level.
        /// </summary>
        private sealed class Where
        {
            public Where(string column, Comparison comparison, object value, int level, ComparisonMode mode, LogicOperator next)
            {
                Column = column;
                Comparison = comparison;
                Value = value;
                Level = level;
                Mode = mode;
                Next = next;
            }

            public string Column { get; }
            public Comparison Comparison { get; }
            public object Value { get; }
            public int Level { get; }
            public ComparisonMode Mode { get; }
            public LogicOperator Next { get; }
        }
    }
}
